/*
 * Holds one cell or style format record of a spreadsheet workbook and converts it between two
 * binary record layouts, the model's shared lists and the public TFlxFormat type. Fonts, number
 * formats, borders and fills are not stored in the record itself; it keeps indices into the
 * WorkbookModel's lists, so loading adds entries to those lists and writing reads them back
 * through the same indices. A record is built by one of the loading constructors or from a format,
 * may then be updated by ApplyExtendedProperties from a separate extension record, and is written
 * by WriteRecord, followed by an optional WriteExtendedFormat entry, or by WriteBiff in an older
 * layout. The linked-style flags tie a cell record to its parent style record: they are packed
 * into the written bytes and drive ApplyLinkedStyle. Equality and hashing work on the stored
 * indices and flags, so records can be compared and deduplicated.
 */
namespace XlsRecords {
    /// <summary>
    /// Two records whose border or fill content is equal but stored at different list indices
    /// compare unequal, because Equals and GetHashCode look at the indices, not at the list
    /// entries.
    /// </summary>
    internal class XfRecord : BiffRecord {
        /// <summary>
        /// Returned by GetRecordId and written as the header id by WriteRecord; the loading
        /// constructors keep the id they are given, and the other constructors use 224.
        /// </summary>
        private int recordId;
        private int fontIndex;
        private int borderIndex;
        private int fillIndex;
        private int formatIndex;
        private FlexCel.Core.THFlxAlignment hAlignment;
        private FlexCel.Core.TVFlxAlignment vAlignment;
        private bool locked;
        private bool hidden;
        private bool wrapText;
        private bool shrinkToFit;
        private bool lotus123Prefix;
        private byte rotation;
        private bool justifyLast;
        private byte textDirection;
        private bool mergeCell;
        private byte indent;
        private bool extendedFlag;
        private FlexCel.Core.TLinkedStyle linkedStyle;
        private bool isStyle;
        /// <summary>
        /// Index of the parent style record for cell records. Style records hold 4095 here, the
        /// same value BuildXfBytes writes for styles.
        /// </summary>
        private int parentStyleIndex;
        /// <summary>
        /// Cached hash. Zero means it has not been computed yet, so a combined hash that is itself
        /// zero is recomputed on every call.
        /// </summary>
        private int hashCode;
        /// <summary>
        /// One palette lookup cache per color slot. Each is filled by CacheIndexedColor when
        /// ApplyExtendedProperties replaces an indexed color, and BuildXfBytes passes it by ref to
        /// GetCachedPaletteIndex.
        /// </summary>
        private Support.ColorCache fgColorCache;
        private Support.ColorCache bgColorCache;
        private Support.ColorCache leftColorCache;
        private Support.ColorCache topColorCache;
        private Support.ColorCache rightColorCache;
        private Support.ColorCache bottomColorCache;
        private Support.ColorCache diagonalColorCache;
        /// <summary>
        /// Extra format items added through AddExtensionData. Equals compares them with
        /// object.Equals, while GetHashCode leaves them out.
        /// </summary>
        internal ObjectList extensions;
        /// <summary>
        /// Builds a record from bytes in the newer layout. The border and fill it reads are added
        /// to borders and patterns, and only the returned indices are kept; styleMap, when given,
        /// translates the parent index of cell records.
        /// </summary>
        internal XfRecord( int id, byte[] data, BorderList borders, FillPatternList patterns, SharedStringTable2 styleMap )
        {
            Initialize( id );
            LoadBiff8( data, borders, patterns, styleMap );
        }
        /// <summary>
        /// Same as the constructor above, but the overload with the extra encoding parameter reads
        /// the older layout through LoadBiff7.
        /// </summary>
        internal XfRecord( int id, byte[] data, BorderList borders, FillPatternList patterns, SharedStringTable2 styleMap, System.Text.Encoding encoding )
        {
            Initialize( id );
            LoadBiff7( data, borders, patterns, styleMap );
        }
        /// <summary>
        /// Sets the record id and gives the record a fresh linkedStyle with AutomaticChoose off.
        /// Clone relies on this so that the copy stops sharing the original's linkedStyle object.
        /// </summary>
        public void Initialize( int id )
        {
            recordId = id;
            linkedStyle = new FlexCel.Core.TLinkedStyle();
            linkedStyle.AutomaticChoose = false;
        }
        /// <summary>
        /// Builds a record from a public format and registers its font, number format, border and
        /// fill in the model, keeping the returned indices. For a cell format the parent style is
        /// looked up by name. An unknown name, or one whose index falls outside the style record
        /// list, falls back to style 0, unless createMissingStyle lets CreateBuiltInStyle add the
        /// named built-in style.
        /// </summary>
        internal XfRecord( FlexCel.Core.TFlxFormat format, bool isDefault, WorkbookModel model, bool createMissingStyle )
        {
            Initialize( 224 );
            // Font slot 0 is created when the list is empty and overwritten otherwise, so on this
            // path the default format owns font 0.
            if( isDefault ) {
                fontIndex = 0;
                if( model.Fonts().Count == 0 ) {
                    model.Fonts().Add( new FontEntry( format.Font ) );
                } else {
                    model.Fonts()[ 0 ] = new FontEntry( format.Font );
                }
            } else {
                fontIndex = model.Fonts().AddFont( format.Font );
            }
            formatIndex = model.Formats().AddFormat( format.Format );
            // Style records take no parent. 4095 is the value BuildXfBytes also writes for styles.
            if( format.IsStyle ) {
                parentStyleIndex = 4095;
            } else {
                parentStyleIndex = model.StyleNames().GetStyle( format.NotNullParentStyle );
                // This catches a name index that is negative or points past the style record list,
                // which keeps the StyleXfs lookup further down in range.
                if( parentStyleIndex < 0 || parentStyleIndex >= model.StyleXfs().Count ) {
                    parentStyleIndex = 0;
                    if( createMissingStyle ) {
                        parentStyleIndex = CreateBuiltInStyle( format.NotNullParentStyle, model );
                    }
                }
            }
            borderIndex = model.get_Borders().Add( format.Borders );
            fillIndex = model.FillPatterns().Add( format.FillPattern );
            isStyle = format.IsStyle;
            hAlignment = format.HAlignment;
            vAlignment = format.VAlignment;
            locked = format.Locked;
            hidden = format.Hidden;
            wrapText = format.WrapText;
            shrinkToFit = format.ShrinkToFit;
            lotus123Prefix = format.Lotus123Prefix;
            rotation = format.Rotation;
            indent = format.Indent;
            linkedStyle.Assign( format.LinkedStyle );
            // With AutomaticChoose on, each linked flag is worked out by comparing this record
            // with its parent. Alignment and protection are compared field by field, border and
            // fill by comparing list entries with Equals, and font and number format by index
            // only. justifyLast and textDirection are never taken from format, so they still hold
            // false and 0 in this comparison. Example: the same font index as the parent but a
            // different fill gives LinkedFont true and LinkedFill false.
            if( !format.IsStyle && format.LinkedStyle.AutomaticChoose ) {
                XfRecord parent = model.StyleXfs()[ parentStyleIndex ];
                linkedStyle.LinkedAlignment = hAlignment == parent.hAlignment && wrapText == parent.get_WrapText() && vAlignment == parent.vAlignment && justifyLast == parent.justifyLast && rotation == parent.rotation && indent == parent.indent && shrinkToFit == parent.shrinkToFit && textDirection == parent.textDirection;
                linkedStyle.LinkedBorder = model.get_Borders()[ borderIndex ].Equals( model.get_Borders()[ parent.borderIndex ] );
                linkedStyle.LinkedFill = model.FillPatterns()[ fillIndex ].Equals( model.FillPatterns()[ parent.fillIndex ] );
                linkedStyle.LinkedFont = fontIndex == parent.fontIndex;
                linkedStyle.LinkedNumericFormat = formatIndex == parent.formatIndex;
                linkedStyle.LinkedProtection = locked == parent.locked && hidden == parent.hidden;
            }
            // The flag is cleared so the stored linked style keeps the computed values as plain
            // flags, which is what BuildXfBytes packs.
            linkedStyle.AutomaticChoose = false;
        }
        /// <summary>
        /// Returns the index of a newly added built-in style for styleName, or 0 when GetBuiltInId
        /// gives a negative id for the name. The name is then registered in StyleNames, so later
        /// lookups by the same name find this style and do not create it again.
        /// </summary>
        private int CreateBuiltInStyle( string styleName, WorkbookModel model )
        {
            int level;
            int builtInId = BuiltInStyleHelper.GetBuiltInId( styleName, out level );
            if( builtInId < 0 ) {
                return 0;
            }
            int styleIndex = model.AddStyle( BuiltInStyleHelper.GetBuiltInFormat( builtInId, level ), styleName );
            model.StyleNames().SetStyle( styleName, styleIndex );
            return styleIndex;
        }
        /// <summary>
        /// Builds a record from raw indices and flags without touching the model, so the caller
        /// must pass indices that are valid in the lists the record will be used with.
        /// rotationValue and indentValue are cast to byte, so 300 becomes 44.
        /// </summary>
        internal XfRecord( int font, int format, int fill, int border, bool style, int parentStyle, FlexCel.Core.THFlxAlignment hAlign, FlexCel.Core.TVFlxAlignment vAlign, bool isLocked, bool isHidden, bool wrap, bool shrink, bool lotusPrefix, int rotationValue, int indentValue, bool extended, FlexCel.Core.TLinkedStyle linked )
        {
            Initialize( 224 );
            fontIndex = font;
            formatIndex = format;
            fillIndex = fill;
            borderIndex = border;
            isStyle = style;
            // Style records ignore parentStyle and get 4095, and further down their lotus123Prefix
            // is forced off.
            if( style ) {
                parentStyleIndex = 4095;
            } else {
                parentStyleIndex = parentStyle;
            }
            hAlignment = hAlign;
            vAlignment = vAlign;
            locked = isLocked;
            hidden = isHidden;
            wrapText = wrap;
            shrinkToFit = shrink;
            if( style ) {
                lotus123Prefix = false;
            } else {
                lotus123Prefix = lotusPrefix;
            }
            rotation = ( byte )rotationValue;
            indent = ( byte )indentValue;
            extendedFlag = extended;
            // linked is kept by reference, not copied, and the caller's object has its
            // AutomaticChoose switched off.
            linkedStyle = linked;
            linkedStyle.AutomaticChoose = false;
        }
        /// <summary>
        /// Moves this record's border and fill from one pair of lists to another. Both current
        /// indices must be valid in the source lists, and the new indices are whatever Add returns
        /// for the target lists.
        /// </summary>
        internal void RemapIndexes( BorderList sourceBorders, BorderList targetBorders, FillPatternList sourcePatterns, FillPatternList targetPatterns )
        {
            borderIndex = targetBorders.Add( sourceBorders[ borderIndex ] );
            fillIndex = targetPatterns.Add( sourcePatterns[ fillIndex ] );
        }
        /// <summary>
        /// For each group whose linked flag is set, copies the parent's values into this record:
        /// number format and font by index, the eight alignment fields, border and fill by index,
        /// and the locked and hidden bits. Groups that are not linked keep this record's own
        /// values.
        /// </summary>
        internal void ApplyLinkedStyle( XfRecord parent )
        {
            if( linkedStyle.LinkedNumericFormat ) {
                formatIndex = parent.formatIndex;
            }
            if( linkedStyle.LinkedFont ) {
                fontIndex = parent.fontIndex;
            }
            if( linkedStyle.LinkedAlignment ) {
                hAlignment = parent.hAlignment;
                wrapText = parent.get_WrapText();
                vAlignment = parent.vAlignment;
                justifyLast = parent.justifyLast;
                rotation = parent.rotation;
                indent = parent.indent;
                shrinkToFit = parent.shrinkToFit;
                textDirection = parent.textDirection;
            }
            if( linkedStyle.LinkedBorder ) {
                borderIndex = parent.borderIndex;
            }
            if( linkedStyle.LinkedFill ) {
                fillIndex = parent.fillIndex;
            }
            if( linkedStyle.LinkedProtection ) {
                locked = parent.locked;
                hidden = parent.hidden;
            }
        }
        /// <summary>
        /// MemberwiseClone copies every field, including indices, caches and hashCode. Initialize
        /// then gives the copy its own linkedStyle, which is replaced by a clone of the original's
        /// when there is one.
        /// </summary>
        protected override BiffRecord Clone( ObjectLinkInfo links ) {
            XfRecord result = ( XfRecord )MemberwiseClone();
            // Initialize also sets recordId, here to the same value.
            result.Initialize( recordId );
            if( linkedStyle != null ) {
                result.linkedStyle = ( FlexCel.Core.TLinkedStyle )linkedStyle.Clone();
            }
            return result;
        }
        [System.Runtime.CompilerServices.SpecialName]
        public int GetFontIndex() {
            return fontIndex;
        }
        [System.Runtime.CompilerServices.SpecialName]
        public void SetFontIndex( int value ) {
            fontIndex = value;
        }
        [System.Runtime.CompilerServices.SpecialName]
        public int GetFormatIndex() {
            return formatIndex;
        }
        [System.Runtime.CompilerServices.SpecialName]
        public void SetFormatIndex( int value ) {
            formatIndex = value;
        }
        /// <summary>
        /// Returns the border index, not a border; callers look the entry up in the model's border
        /// list.
        /// </summary>
        [System.Runtime.CompilerServices.SpecialName]
        public int get_Borders() {
            return borderIndex;
        }
        [System.Runtime.CompilerServices.SpecialName]
        public int GetFillIndex() {
            return fillIndex;
        }
        [System.Runtime.CompilerServices.SpecialName]
        public bool get_WrapText() {
            return wrapText;
        }
        [System.Runtime.CompilerServices.SpecialName]
        public void set_WrapText( bool value ) {
            wrapText = value;
        }
        [System.Runtime.CompilerServices.SpecialName]
        public byte get_Rotation() {
            return rotation;
        }
        [System.Runtime.CompilerServices.SpecialName]
        public void set_Rotation( byte value ) {
            rotation = value;
        }
        [System.Runtime.CompilerServices.SpecialName]
        public bool IsStyle() {
            return isStyle;
        }
        [System.Runtime.CompilerServices.SpecialName]
        public int GetParentStyleIndex() {
            return parentStyleIndex;
        }
        [System.Runtime.CompilerServices.SpecialName]
        public void SetParentStyleIndex( int value ) {
            parentStyleIndex = value;
        }
        [System.Runtime.CompilerServices.SpecialName]
        public FlexCel.Core.THFlxAlignment get_HAlignment() {
            return hAlignment;
        }
        [System.Runtime.CompilerServices.SpecialName]
        public void set_HAlignment( FlexCel.Core.THFlxAlignment value ) {
            hAlignment = value;
        }
        [System.Runtime.CompilerServices.SpecialName]
        public FlexCel.Core.TVFlxAlignment get_VAlignment() {
            return vAlignment;
        }
        [System.Runtime.CompilerServices.SpecialName]
        public void set_VAlignment( FlexCel.Core.TVFlxAlignment value ) {
            vAlignment = value;
        }
        [System.Runtime.CompilerServices.SpecialName]
        public bool get_ShrinkToFit() {
            return shrinkToFit;
        }
        [System.Runtime.CompilerServices.SpecialName]
        public void set_ShrinkToFit( bool value ) {
            shrinkToFit = value;
        }
        [System.Runtime.CompilerServices.SpecialName]
        public byte get_Indent() {
            return indent;
        }
        [System.Runtime.CompilerServices.SpecialName]
        public void set_Indent( byte value ) {
            indent = value;
        }
        [System.Runtime.CompilerServices.SpecialName]
        public bool GetJustifyLast() {
            return justifyLast;
        }
        [System.Runtime.CompilerServices.SpecialName]
        public void SetJustifyLast( bool value ) {
            justifyLast = value;
        }
        [System.Runtime.CompilerServices.SpecialName]
        public byte GetTextDirection() {
            return textDirection;
        }
        [System.Runtime.CompilerServices.SpecialName]
        public void SetTextDirection( byte value ) {
            textDirection = value;
        }
        [System.Runtime.CompilerServices.SpecialName]
        public bool get_Locked() {
            return locked;
        }
        [System.Runtime.CompilerServices.SpecialName]
        public void set_Locked( bool value ) {
            locked = value;
        }
        [System.Runtime.CompilerServices.SpecialName]
        public bool get_Hidden() {
            return hidden;
        }
        [System.Runtime.CompilerServices.SpecialName]
        public void set_Hidden( bool value ) {
            hidden = value;
        }
        [System.Runtime.CompilerServices.SpecialName]
        public bool get_Lotus123Prefix() {
            return lotus123Prefix;
        }
        [System.Runtime.CompilerServices.SpecialName]
        public bool HasExtendedFlag() {
            return extendedFlag;
        }
        [System.Runtime.CompilerServices.SpecialName]
        public FlexCel.Core.TLinkedStyle get_LinkedStyle() {
            return linkedStyle;
        }
        /// <summary>
        /// Turns fontIndex into a position in fonts: indices of 4 and above move down by one, and
        /// any result outside the list falls back to 0. Examples: 3 gives 3, 4 gives 3, 6 gives 5,
        /// and 9 in a list of 6 fonts gives 0.
        /// </summary>
        internal int AdjustFontIndex( FontList fonts ) {
            int result = fontIndex;
            if( result >= 4 ) {
                result--;
            }
            if( result < 0 || result >= fonts.Count ) {
                result = 0;
            }
            return result;
        }
        /// <summary>
        /// Records one color in two ways. flags, when given, gets the color's ARGB value with a
        /// mark telling whether the color was indexed. usedColors is set only for indexed colors
        /// whose index lies inside the array; other colors leave it unchanged.
        /// </summary>
        private static void MarkColor( bool[] usedColors, FlexCel.Core.TExcelColor color, FlagSet flags, FlexCel.Core.IFlexCelPalette palette )
        {
            System.Drawing.Color rgb;
            // flags may be null, and then only usedColors is updated.
            if( flags != null ) {
                FlagSet target = flags;
                rgb = color.ToColor( palette );
                target.SetFlag( rgb.ToArgb(), color.ColorType == FlexCel.Core.TColorType.Indexed );
            }
            if( color.ColorType != FlexCel.Core.TColorType.Indexed ) {
                return;
            }
            int index = color.Index;
            if( index >= 0 && index < usedColors.Length ) {
                usedColors[ index ] = true;
            }
        }
        /// <summary>
        /// A border with style 0 draws nothing, so its color is not counted.
        /// </summary>
        private static void MarkBorderColor( bool[] usedColors, FlexCel.Core.TFlxOneBorder border, FlagSet flags, FlexCel.Core.IFlexCelPalette palette )
        {
            if(border.Style != 0 ) {
                MarkColor( usedColors, border.Color, flags, palette );
            }
        }
        /// <summary>
        /// Marks each color this record can show: the colors of drawn borders, the fill colors and
        /// the font color. usedColors must be allocated by the caller; indices outside it are
        /// skipped.
        /// </summary>
        internal void CollectUsedColors( bool[] usedColors, FontList fonts, BorderList borders, FillPatternList patterns, FlagSet flags, FlexCel.Core.IFlexCelPalette palette )
        {
            FlexCel.Core.TFlxBorders border = borders[ borderIndex ];
            MarkBorderColor( usedColors, border.Left, flags, palette );
            MarkBorderColor( usedColors, border.Right, flags, palette );
            MarkBorderColor( usedColors, border.Top, flags, palette );
            MarkBorderColor( usedColors, border.Bottom, flags, palette );
            MarkBorderColor( usedColors, border.Diagonal, flags, palette );
            FlexCel.Core.TFlxFillPattern pattern = patterns[ fillIndex ];
            // A gradient fill counts only its first stop, the same stop BuildXfBytes writes as the
            // solid foreground color. A solid fill counts only its foreground, other patterns
            // count both colors, and no fill counts none.
            if( pattern.Pattern == FlexCel.Core.TFlxPatternStyle.Gradient ) {
                if( pattern.Gradient.Stops.Length > 0 ) {
                    MarkColor( usedColors, pattern.Gradient.Stops[ 0 ].Color, flags, palette );
                }
            } else {
                if( pattern.Pattern != FlexCel.Core.TFlxPatternStyle.None ) {
                    MarkColor( usedColors, pattern.FgColor, flags, palette );
                    if( pattern.Pattern != FlexCel.Core.TFlxPatternStyle.Solid ) {
                        MarkColor( usedColors, pattern.BgColor, flags, palette );
                    }
                }
            }
            // The font is found through AdjustFontIndex, so an out-of-range font index counts the
            // color of font 0.
            MarkColor( usedColors, fonts[ AdjustFontIndex( fonts ) ].Color, flags, palette );
        }
        /// <summary>
        /// Packs the record into the 20-byte body that WriteRecord writes. Each CellFormatRecord
        /// setter fills one bit field, and LoadBiff8 takes the same fields apart again, so any
        /// change to a shift or mask here needs the matching change there. styleMap, when given,
        /// translates parentStyleIndex into the index written out.
        /// </summary>
        public byte[] BuildXfBytes( RecordWriteContext context, int[] styleMap )
        {
            byte[] data = new byte[ 20 ];
            CellFormatRecord record = new CellFormatRecord( data );
            record.set_Font( fontIndex );
            record.set_Format( formatIndex );
            // Style records, and calls without a styleMap, write 4095 as the parent. A cell record
            // with a styleMap writes its mapped value, so parentStyleIndex must be inside
            // styleMap.
            int parent = 4095;
            if( !IsStyle() && styleMap != null ) {
                parent = styleMap[ parentStyleIndex ];
            }
            // Locked is bit 0, hidden is bit 1, the prefix flag is bit 3, and the parent index
            // fills bits 4 to 15. Example: a locked cell whose parent maps to 2 gives 1 + (2 << 4)
            // = 33; for a style, 4095 << 4 gives 65520, and the branch below adds bit 2.
            record.set_Attributes( ByteBufferHelper.BitFlag( locked, 0 ) + ByteBufferHelper.BitFlag( hidden, 1 ) + ByteBufferHelper.BitFlag( lotus123Prefix, 3 ) + ( parent << 4 & 65520 ) );
            if( isStyle ) {
                record.set_Attributes( record.get_Attributes() | 4 );
            }
            // Horizontal alignment takes the low bits, wrap bit 3, vertical alignment starts at
            // bit 4, justifyLast is bit 7 and rotation fills the high byte. Example: alignment 2
            // with wrap, vertical 1 and rotation 90 gives 2 + 8 + 16 + 23040 = 23066.
            record.set_AlignmentBits( ( int )hAlignment + ByteBufferHelper.BitFlag( wrapText, 3 ) + ( ( int )vAlignment << 4 ) + ByteBufferHelper.BitFlag( justifyLast, 7 ) + ( rotation << 8 & 65280 ) );
            FlexCel.Core.TFlxBorders borders = context.Borders[ borderIndex ];
            // Four border styles of four bits each, in the order left, right, top, bottom.
            record.set_FillBits( ( int )borders.Left.Style + ( ( int )borders.Right.Style << 4 ) + ( ( int )borders.Top.Style << 8 ) + ( ( int )borders.Bottom.Style << 12 ) );
            FlexCel.Core.TExcelColor leftColor = borders.Left.Color;
            // Each palette index is masked to seven bits because it is packed into a seven-bit
            // field below. Each border slot passes its own cache field.
            int leftIndex = leftColor.GetCachedPaletteIndex( context.Palette, Support.BorderStyle.Foreground, ref leftColorCache ) & 127;
            FlexCel.Core.TExcelColor rightColor = borders.Right.Color;
            int rightIndex = rightColor.GetCachedPaletteIndex( context.Palette, Support.BorderStyle.Foreground, ref rightColorCache ) & 127;
            FlexCel.Core.TExcelColor topColor = borders.Top.Color;
            int topIndex = topColor.GetCachedPaletteIndex( context.Palette, Support.BorderStyle.Foreground, ref topColorCache ) & 127;
            FlexCel.Core.TExcelColor bottomColor = borders.Bottom.Color;
            int bottomIndex = bottomColor.GetCachedPaletteIndex( context.Palette, Support.BorderStyle.Foreground, ref bottomColorCache ) & 127;
            FlexCel.Core.TExcelColor diagonalColor = borders.Diagonal.Color;
            int diagonalIndex = diagonalColor.GetCachedPaletteIndex( context.Palette, Support.BorderStyle.Foreground, ref diagonalColorCache ) & 127;
            // A drawn border whose color resolves to index 0 is written with 64 instead. Borders
            // with style 0 keep whatever index they resolved to.
            if(borders.Left.Style != 0 && leftIndex == 0 ) {
                leftIndex = 64;
            }
            if(borders.Top.Style != 0 && topIndex == 0 ) {
                topIndex = 64;
            }
            if(borders.Bottom.Style != 0 && bottomIndex == 0 ) {
                bottomIndex = 64;
            }
            if(borders.Right.Style != 0 && rightIndex == 0 ) {
                rightIndex = 64;
            }
            if(borders.Diagonal.Style != 0 && diagonalIndex == 0 ) {
                diagonalIndex = 64;
            }
            // Left color goes in bits 0 to 6, right color in bits 7 to 13, and the diagonal
            // direction starts at bit 14.
            record.set_DiagonalBits( leftIndex + ( rightIndex << 7 ) + ( ( int )borders.DiagonalStyle << 14 ) );
            FlexCel.Core.TFlxFillPattern pattern = context.Model.FillPatterns()[ fillIndex ];
            // This layout has no gradient pattern, so a gradient is written as a solid fill, and
            // the full gradient goes into the entry written by WriteExtendedFormat.
            FlexCel.Core.TFlxPatternStyle patternStyle = pattern.Pattern == FlexCel.Core.TFlxPatternStyle.Gradient ? FlexCel.Core.TFlxPatternStyle.Solid : pattern.Pattern;
            // Top color takes bits 0 to 6, bottom 7 to 13, diagonal color 14 to 20, the diagonal
            // line style starts at bit 21, bit 25 is set when NeedsExtendedFormat is true, and the
            // pattern style minus one starts at bit 26. The subtraction binds before the shift,
            // and LoadBiff8 adds the one back.
            record.set_PackedBorders( topIndex + ( bottomIndex << 7 ) + ( diagonalIndex << 14 ) + ( ( int )borders.Diagonal.Style << 21 ) + ByteBufferHelper.BitFlag( NeedsExtendedFormat( context.Model ), 25 ) + ( ( int )patternStyle - 1 << 26 ) );
            FlexCel.Core.TExcelColor fgColor = pattern.FgColor;
            FlexCel.Core.TExcelColor bgColor = pattern.BgColor;
            // The gradient's first stop becomes the foreground and the background becomes
            // automatic, the same choice CollectUsedColors makes. An empty stop list keeps the
            // pattern's own foreground color.
            if( pattern.Pattern == FlexCel.Core.TFlxPatternStyle.Gradient ) {
                bgColor = FlexCel.Core.TExcelColor.Automatic;
                if( pattern.Gradient.Stops.Length > 0 ) {
                    fgColor = pattern.Gradient.Stops[ 0 ].Color;
                }
            }
            // Solid and gradient fills resolve their background color through the foreground
            // lookup style, and other patterns through the background one.
            Support.BorderStyle bgStyle = q_IsSolidOrGradient( pattern ) ? Support.BorderStyle.Foreground : Support.BorderStyle.Background;
            // Foreground index goes in bits 0 to 6, background index in bits 7 to 13, and
            // extendedFlag in bit 14, the bit LoadBiff8 reads it back from.
            record.set_Protection( ( fgColor.GetCachedPaletteIndex( context.Palette, Support.BorderStyle.Foreground, ref fgColorCache ) & 127 ) + ( ( bgColor.GetCachedPaletteIndex( context.Palette, bgStyle, ref bgColorCache ) & 127 ) << 7 ) + ByteBufferHelper.BitFlag( extendedFlag, 14 ) );
            FlexCel.Core.TLinkedStyle linked = linkedStyle;
            // Each flag is set when its group is not linked, so a fully linked record adds nothing
            // here. LoadBiff8 reverses this by treating a clear bit as linked.
            int numberFormatFlag = linked.LinkedNumericFormat ? 0 : 1024;
            int fontFlag = linked.LinkedFont ? 0 : 2048;
            int alignmentFlag = linked.LinkedAlignment ? 0 : 4096;
            int borderFlag = linked.LinkedBorder ? 0 : 8192;
            int fillFlag = linked.LinkedFill ? 0 : 16384;
            int protectionFlag = linked.LinkedProtection ? 0 : 32768;
            // Only four bits are available, so a larger indent is stored as 15 here and written in
            // full by WriteIndent. Example: indent 20 stores 15 here, makes NeedsExtendedFormat
            // true, and the extended entry carries 20.
            int indentValue = indent;
            if( indentValue > 15 ) {
                indentValue = 15;
            }
            // Indent takes bits 0 to 3, shrink-to-fit bit 4, merged cell bit 5 and text direction
            // bits 6 and 7, followed by the six unlinked flags in bits 10 to 15.
            record.set_BorderBits( ( indentValue & 15 ) + ByteBufferHelper.BitFlag( shrinkToFit, 4 ) + ByteBufferHelper.BitFlag( mergeCell, 5 ) + ( textDirection << 6 & 192 ) + numberFormatFlag + fontFlag + alignmentFlag + borderFlag + fillFlag + protectionFlag );
            return data;
        }
        private static bool q_IsSolidOrGradient( FlexCel.Core.TFlxFillPattern pattern )
        {
            return pattern.Pattern == FlexCel.Core.TFlxPatternStyle.Solid || pattern.Pattern == FlexCel.Core.TFlxPatternStyle.Gradient;
        }
        /// <summary>
        /// Unpacks the newer layout, the reverse of BuildXfBytes, adding the fill it builds and,
        /// through LoadBiff8Borders, the border to the shared lists. The linked flags come from
        /// bits 10 to 15 of the same field that holds indent and shrink-to-fit.
        /// </summary>
        private void LoadBiff8( byte[] data, BorderList borders, FillPatternList patterns, SharedStringTable2 styleMap )
        {
            CellFormatRecord record = new CellFormatRecord( data );
            fontIndex = record.get_Font();
            LoadBiff8Borders( borders, record );
            formatIndex = record.get_Format();
            FlexCel.Core.TFlxFillPattern pattern;
            pattern = default( FlexCel.Core.TFlxFillPattern );
            // The stored value is one less than the enum value, so one is added back. The fill
            // colors come from get_ProtectionStyle and get_ProtectionMode as palette indices.
            pattern.Pattern = (FlexCel.Core.TFlxPatternStyle)(record.get_PatternIndex() + 1);
            pattern.FgColor = FlexCel.Core.TExcelColor.FromBiffIndex( record.get_ProtectionStyle() );
            pattern.BgColor = FlexCel.Core.TExcelColor.FromBiffIndex( record.get_ProtectionMode() );
            fillIndex = patterns.Add( pattern );
            extendedFlag = !( ( record.get_Protection() & 16384 ) == 0 );
            hAlignment = record.get_HAlign();
            vAlignment = record.get_VAlign();
            locked = ( record.get_Attributes() & 1 ) == 1;
            hidden = ( record.get_Attributes() & 2 ) == 2;
            lotus123Prefix = ( record.get_Attributes() & 8 ) == 8;
            wrapText = ( record.get_AlignmentBits() & 8 ) == 8;
            justifyLast = ( record.get_AlignmentBits() & 128 ) == 128;
            shrinkToFit = ( record.get_BorderBits() & 16 ) == 16;
            mergeCell = ( record.get_BorderBits() & 32 ) == 32;
            textDirection = ( byte )( ( record.get_BorderBits() & 192 ) >> 6 );
            // Rotation is taken as one whole byte from offset 7 of data.
            rotation = data[ 7 ];
            indent = ( byte )( record.get_BorderBits() & 15 );
            isStyle = record.get_IsStyle();
            // Style records, and loads without a styleMap, keep the raw parent index. Cell records
            // loaded with a styleMap get it translated by MapExtendedIndex.
            parentStyleIndex = styleMap == null || isStyle ? record.get_ParentStyleIndex() : styleMap.MapExtendedIndex( record.get_ParentStyleIndex() );
            int bits = record.get_BorderBits();
            linkedStyle = new FlexCel.Core.TLinkedStyle();
            linkedStyle.AutomaticChoose = false;
            linkedStyle.LinkedNumericFormat = ( bits & 1024 ) == 0;
            linkedStyle.LinkedFont = ( bits & 2048 ) == 0;
            linkedStyle.LinkedAlignment = ( bits & 4096 ) == 0;
            linkedStyle.LinkedBorder = ( bits & 8192 ) == 0;
            linkedStyle.LinkedFill = ( bits & 16384 ) == 0;
            linkedStyle.LinkedProtection = ( bits & 32768 ) == 0;
        }
        /// <summary>
        /// Builds a new TFlxBorders from the record's four border styles and colors plus the
        /// diagonal, then adds it to borders and keeps only the returned index. The diagonal line
        /// style and color are read through the Long readers.
        /// </summary>
        private void LoadBiff8Borders( BorderList borders, CellFormatRecord record )
        {
            FlexCel.Core.TFlxBorders border = new FlexCel.Core.TFlxBorders();
            border.Left.Style = record.ReadBorderStyleByte( 10, 0 );
            border.Right.Style = record.ReadBorderStyleByte( 10, 4 );
            border.Top.Style = record.ReadBorderStyleByte( 11, 0 );
            border.Bottom.Style = record.ReadBorderStyleByte( 11, 4 );
            border.Left.Color = FlexCel.Core.TExcelColor.FromBiffIndex( record.ReadBitField( 12, 0 ) );
            border.Right.Color = FlexCel.Core.TExcelColor.FromBiffIndex( record.ReadBitField( 12, 7 ) );
            border.Top.Color = FlexCel.Core.TExcelColor.FromBiffIndex( record.ReadBitField( 14, 0 ) );
            border.Bottom.Color = FlexCel.Core.TExcelColor.FromBiffIndex( record.ReadBitField( 14, 7 ) );
            border.Diagonal.Style = record.ReadBorderStyleLong( 14, 21 );
            border.Diagonal.Color = FlexCel.Core.TExcelColor.FromBiffIndex( record.ReadBitFieldLong( 14, 14 ) );
            border.DiagonalStyle = record.get_DiagonalStyle();
            borderIndex = borders.Add( border );
        }
        /// <summary>
        /// Reads the older layout, which has fewer fields. Shrink-to-fit, justify-last, merge,
        /// indent and text direction are never read, so they stay at their defaults, and rotation
        /// and the linked flags share byte 7 of data.
        /// </summary>
        private void LoadBiff7( byte[] data, BorderList borders, FillPatternList patterns, SharedStringTable2 styleMap )
        {
            CellFormatRecord record = new CellFormatRecord( data );
            fontIndex = record.get_Font();
            formatIndex = record.get_Format();
            locked = ( record.get_Attributes() & 1 ) == 1;
            hidden = ( record.get_Attributes() & 2 ) == 2;
            isStyle = record.get_IsStyle();
            parentStyleIndex = styleMap == null || isStyle ? record.get_ParentStyleIndex() : styleMap.MapExtendedIndex( record.get_ParentStyleIndex() );
            hAlignment = record.get_HAlign();
            vAlignment = record.get_VAlign();
            wrapText = ( record.get_AlignmentBits() & 8 ) == 8;
            int options = data[ 7 ];
            // The two low bits of byte 7 choose the rotation: 1 gives 255, 2 gives 90, 3 gives
            // 180, and 0 leaves it at 0.
            int rotationBits = data[ 7 ] & 3;
            switch( rotationBits ) {
            case 1: rotation = 255; break;
            case 2: rotation = 90; break;
            case 3: rotation = 180; break;default: rotation = 0; break;
            }
            linkedStyle = new FlexCel.Core.TLinkedStyle();
            linkedStyle.AutomaticChoose = false;
            // Bits 2 to 7 of the same byte are the linked flags, and again a clear bit means
            // linked.
            linkedStyle.LinkedNumericFormat = ( options & 4 ) == 0;
            linkedStyle.LinkedFont = ( options & 8 ) == 0;
            linkedStyle.LinkedAlignment = ( options & 16 ) == 0;
            linkedStyle.LinkedBorder = ( options & 32 ) == 0;
            linkedStyle.LinkedFill = ( options & 64 ) == 0;
            linkedStyle.LinkedProtection = ( options & 128 ) == 0;
            FlexCel.Core.TFlxFillPattern pattern;
            pattern = default( FlexCel.Core.TFlxFillPattern );
            // In this layout the fill colors are read through get_BorderTopIndex and
            // get_BorderBottomIndex, and the pattern is again stored one less than the enum value.
            pattern.FgColor = FlexCel.Core.TExcelColor.FromBiffIndex( record.get_BorderTopIndex() );
            pattern.BgColor = FlexCel.Core.TExcelColor.FromBiffIndex( record.get_BorderBottomIndex() );
            pattern.Pattern = (FlexCel.Core.TFlxPatternStyle)(record.get_FillPattern() + 1);
            fillIndex = patterns.Add( pattern );
            LoadBiff7Borders( borders, record );
        }
        /// <summary>
        /// This layout has no diagonal border, so the diagonal keeps the default from new
        /// TFlxBorders.
        /// </summary>
        private void LoadBiff7Borders( BorderList borders, CellFormatRecord record )
        {
            FlexCel.Core.TFlxBorders border = new FlexCel.Core.TFlxBorders();
            border.Left.Style = record.ReadBorderStyle( 12, 3 );
            border.Right.Style = record.ReadBorderStyle( 12, 6 );
            border.Top.Style = record.ReadBorderStyle( 12, 0 );
            border.Bottom.Style = record.ReadBorderStyle( 10, 6 );
            border.Left.Color = FlexCel.Core.TExcelColor.FromBiffIndex( record.ReadBitField( 14, 0 ) );
            border.Right.Color = FlexCel.Core.TExcelColor.FromBiffIndex( record.ReadBitField( 14, 7 ) );
            border.Top.Color = FlexCel.Core.TExcelColor.FromBiffIndex( record.ReadBitField( 13, 1 ) );
            border.Bottom.Color = FlexCel.Core.TExcelColor.FromBiffIndex( record.ReadBitField( 11, 1 ) );
            borderIndex = borders.Add( border );
        }
        /// <summary>
        /// Builds a public format from the record. The border and fill list entries are copied with
        /// Clone so the result does not share them with the lists. The font is found through
        /// AdjustFontIndex, and the number format is looked up as a string.
        /// </summary>
        internal FlexCel.Core.TFlxFormat ToFormat( StyleNameList styleNames, FontList fonts, FormatList formats, BorderList borders, FillPatternList patterns )
        {
            FlexCel.Core.TFlxFormat format = new FlexCel.Core.TFlxFormat();
            format.Borders = ( FlexCel.Core.TFlxBorders )borders[ borderIndex ].Clone();
            format.FillPattern = patterns[ fillIndex ].Clone();
            format.Font = fonts[ AdjustFontIndex( fonts ) ].ToFlxFont();
            format.Format = formats.GetFormat( formatIndex );
            format.HAlignment = hAlignment;
            format.Hidden = hidden;
            format.Indent = indent;
            format.IsStyle = isStyle;
            format.LinkedStyle.Assign( linkedStyle );
            format.Lotus123Prefix = lotus123Prefix;
            format.Locked = locked;
            // Style records keep a null ParentStyle; cell records get the name registered for
            // parentStyleIndex.
            format.ParentStyle = null;
            if( !isStyle ) {
                format.ParentStyle = styleNames.GetStyleName( parentStyleIndex );
            }
            format.Rotation = rotation;
            format.ShrinkToFit = shrinkToFit;
            format.VAlignment = vAlignment;
            format.WrapText = wrapText;
            return format;
        }
        /// <summary>
        /// Writes the record in the older layout through BiffWriter, after the base class writes
        /// its part. Only the fields this layout has go out: font, number format, protection and
        /// prefix bits, alignment, a mask of drawn borders, the fill foreground color and four
        /// border colors.
        /// </summary>
        internal override void WriteBiff( BiffWriter writer, int offset, WorkbookHelper helper ) {
            base.WriteBiff( writer, offset, helper );
            writer.WriteByteValue( 224 );
            // Font indices above 4 are written one lower: 5 becomes 4, while 4 stays 4.
            int font = fontIndex;
            if( font > 4 ) {
                font--;
            }
            writer.WriteUInt16( ( ushort )font );
            int format = formatIndex;
            // The number written is the index IndexOfFormat returns for the format's string, not
            // formatIndex itself.
            string formatString = helper.Model.Formats().GetFormat( format );
            writer.WriteUInt16( ( ushort )helper.Model.Formats().IndexOfFormat( formatString ) );
            byte[] filler = new byte[] { 255, 255, 255, 255 };
            writer.Write( filler, 0, filler.Length );
            ushort flags = 0;
            if( locked ) {
                flags |= 1;
            }
            if( hidden ) {
                flags |= 2;
            }
            if( lotus123Prefix ) {
                flags |= 8;
            }
            writer.WriteUInt16( flags );
            byte alignment = ( byte )( ( int )hAlignment + ByteBufferHelper.BitFlag( wrapText, 3 ) );
            // Only the two low bits of the vertical alignment are kept, and the value is stored
            // one higher, so 0 becomes 1 and 2 becomes 3.
            byte vertical = ( byte )( ( ( int )vAlignment & 3 ) + 1 );
            FlexCel.Core.TFlxBorders borders = helper.Model.get_Borders()[ borderIndex ];
            // One bit per drawn border: top 1, left 2, bottom 4, right 8. The mask goes into the
            // high byte of the next word.
            byte borderMask = 0;
            if(borders.Left.Style != 0 ) {
                borderMask |= 2;
            }
            if(borders.Right.Style != 0 ) {
                borderMask |= 8;
            }
            if(borders.Top.Style != 0 ) {
                borderMask |= 1;
            }
            if(borders.Bottom.Style != 0 ) {
                borderMask |= 4;
            }
            // The low nibble holds horizontal alignment and wrap, bits 4 and up hold the vertical
            // value, and the high byte holds the border mask.
            writer.WriteUInt16( ( ushort )( alignment | ( vertical << 4 ) | ( borderMask << 8 ) ) );
            writer.WriteUInt16( 255 );
            FlexCel.Core.TFlxFillPattern pattern = helper.Model.FillPatterns()[ fillIndex ];
            // A fill color is written only when a pattern is set; otherwise 255 takes its place.
            if( pattern.Pattern != FlexCel.Core.TFlxPatternStyle.None && pattern.Pattern != 0 ) {
                writer.WriteUInt16( pattern.FgColor.GetPaletteIndex( helper.Palette(), Support.BorderStyle.Foreground ) );
            } else {
                writer.WriteUInt16( 255 );
            }
            // Border colors go out one byte each, in the order top, left, bottom, right.
            writer.WriteByteValue( borders.Top.Color.GetPaletteIndex( helper.Palette(), Support.BorderStyle.Foreground ) );
            writer.WriteByteValue( borders.Left.Color.GetPaletteIndex( helper.Palette(), Support.BorderStyle.Foreground ) );
            writer.WriteByteValue( borders.Bottom.Color.GetPaletteIndex( helper.Palette(), Support.BorderStyle.Foreground ) );
            writer.WriteByteValue( borders.Right.Color.GetPaletteIndex( helper.Palette(), Support.BorderStyle.Foreground ) );
            writer.WriteUInt16( 0 );
        }
        [System.Runtime.CompilerServices.SpecialName]
        internal override int GetRecordId() {
            return recordId;
        }
        /// <summary>
        /// Writing through this override raises an internal error. Records of this type are written
        /// by WriteRecord, which also takes the style map and the running checksum.
        /// </summary>
        internal override void WriteTo( IBinaryWriter writer, RecordWriteContext context, int offset ) {
            FlexCel.Core.FlxMessages.ThrowException( FlexCel.Core.FlxErr.ErrInternal, new object[ 0 ] );
        }
        /// <summary>
        /// Writes a header of the record id and the fixed data size of 20, then the body from
        /// BuildXfBytes.
        /// </summary>
        internal void WriteRecord( IBinaryWriter writer, RecordWriteContext context, int offset, int[] styleMap, ref uint crc ) {
            writer.WriteKeyedPair( ( ushort )recordId, ( ushort )GetDataSize() );
            byte[] data = BuildXfBytes( context, styleMap );
            writer.Write( data, data.Length );
            // crc is updated in place over the body bytes only, not the header.
            ChecksumRecord.UpdateCrc( data, ref crc );
        }
        /// <summary>
        /// Writes a fixed 20-byte body under id 224 that uses no model data, and adds it to the
        /// checksum the same way WriteRecord does.
        /// </summary>
        internal static void WriteDefaultXf( IBinaryWriter writer, ref uint crc ) {
            byte[] data = new byte[] { 0, 0, 0, 0, 245, 255, 32, 0, 0, 244, 0, 0, 0, 0, 0, 0, 0, 0, 192, 32 };
            writer.WriteKeyedPair( 224, ( ushort )data.Length );
            writer.Write( data, data.Length );
            ChecksumRecord.UpdateCrc( data, ref crc );
        }
        internal override int GetDataSize() {
            return 20;
        }
        /// <summary>
        /// Four header bytes come before the 20-byte body, as WriteRecord writes them.
        /// </summary>
        internal override int GetRecordSize() {
            return GetDataSize() + 4;
        }
        /// <summary>
        /// Compares every stored index and flag, linkedStyle by its own Equals and the extension
        /// list by object.Equals. Records pointing to different list slots compare unequal even
        /// when the slots hold equal content.
        /// </summary>
        public override bool Equals( object obj ) {
            XfRecord other = obj as XfRecord;
            if( other == null ) {
                return false;
            }
            if( fontIndex != other.fontIndex ) {
                return false;
            }
            if( formatIndex != other.formatIndex ) {
                return false;
            }
            if( hAlignment != other.hAlignment ) {
                return false;
            }
            if( vAlignment != other.vAlignment ) {
                return false;
            }
            if( locked != other.locked ) {
                return false;
            }
            if( hidden != other.hidden ) {
                return false;
            }
            if( wrapText != other.wrapText ) {
                return false;
            }
            if( shrinkToFit != other.shrinkToFit ) {
                return false;
            }
            if( lotus123Prefix != other.lotus123Prefix ) {
                return false;
            }
            if( rotation != other.rotation ) {
                return false;
            }
            if( justifyLast != other.justifyLast ) {
                return false;
            }
            if( textDirection != other.textDirection ) {
                return false;
            }
            if( mergeCell != other.mergeCell ) {
                return false;
            }
            if( indent != other.indent ) {
                return false;
            }
            if( extendedFlag != other.extendedFlag ) {
                return false;
            }
            if( isStyle != other.isStyle ) {
                return false;
            }
            if( parentStyleIndex != other.parentStyleIndex ) {
                return false;
            }
            if( fillIndex != other.fillIndex ) {
                return false;
            }
            if( !linkedStyle.Equals(other.linkedStyle) ) {
                return false;
            }
            if( borderIndex != other.borderIndex ) {
                return false;
            }
            if( !object.Equals(extensions, other.extensions) ) {
                return false;
            }
            return true;
        }
        /// <summary>
        /// Hashes the same fields Equals compares, except extensions. Leaving out a compared field
        /// still gives equal records equal hashes. The value is computed once and kept in hashCode.
        /// </summary>
        public override int GetHashCode() {
            if( hashCode != 0 ) {
                return hashCode;
            }
            XfRecord self = this;
            int[] values = new int[] { self.fontIndex.GetHashCode(), self.borderIndex.GetHashCode(), self.formatIndex.GetHashCode(), self.hAlignment.GetHashCode(), self.vAlignment.GetHashCode(), self.locked.GetHashCode(), self.hidden.GetHashCode(), self.wrapText.GetHashCode(), self.shrinkToFit.GetHashCode(), self.lotus123Prefix.GetHashCode(), self.rotation.GetHashCode(), self.justifyLast.GetHashCode(), self.textDirection.GetHashCode(), self.mergeCell.GetHashCode(), self.indent.GetHashCode(), self.extendedFlag.GetHashCode(), self.fillIndex.GetHashCode(), self.linkedStyle.GetHashCode(), self.isStyle.GetHashCode(), self.parentStyleIndex.GetHashCode() } ;
            self.hashCode = Support.HashCombiner.CombineHashes( values );
            return hashCode;
        }
        /// <summary>
        /// Reads an extended color from the entry's bytes. When that color replaces an indexed
        /// color, CacheIndexedColor records the old one in cache.
        /// </summary>
        private static FlexCel.Core.TExcelColor ReadExtendedColor( FlexCel.Core.TExcelColor oldColor, RecordData entry, WorkbookModel model, ref Support.ColorCache cache ) {
            FlexCel.Core.TExcelColor result = FlexCel.Core.TExcelColor.FromExtendedBytes( entry.Data );
            CacheIndexedColor( oldColor, model, ref cache, result );
            return result;
        }
        /// <summary>
        /// Does nothing unless oldColor is indexed. Otherwise it stores the new color with the old
        /// color's ARGB value and raw index, plus the resolved theme color when the new color is a
        /// theme color. BuildXfBytes later passes the same cache to GetCachedPaletteIndex.
        /// </summary>
        private static void CacheIndexedColor( FlexCel.Core.TExcelColor oldColor, WorkbookModel model, ref Support.ColorCache cache, FlexCel.Core.TExcelColor newColor ) {
            if( oldColor.ColorType == FlexCel.Core.TColorType.Indexed ) {
                cache.ExtendedColor = newColor;
                cache.Argb = oldColor.ToColor(model.get_Workbook()).ToArgb();
                cache.RawIndex = oldColor.GetRawIndex();
                if( newColor.ColorType == FlexCel.Core.TColorType.Theme ) {
                    cache.ThemeColor = model.get_Workbook().GetColorTheme( newColor.Theme );
                }
            }
        }
        /// <summary>
        /// Applies the entries of an extension record to this record. Borders are edited on a clone
        /// and the fill in a local variable, then written back with Update, whose returned indices
        /// this record keeps. Text color and font scheme change the shared font entry in place, so
        /// every record using that font sees the change.
        /// </summary>
        internal void ApplyExtendedProperties( ExtendedFormatRecord extendedFormat, WorkbookModel model ) {
            // Entries start after a 20-byte header, the same header length WriteExtendedFormat
            // writes. ReadEntry moves position past each entry it reads.
            int position = 20;
            FlexCel.Core.TFlxBorders borders = ( FlexCel.Core.TFlxBorders )model.get_Borders()[ borderIndex ].Clone();
            FlexCel.Core.TFlxFillPattern pattern = model.FillPatterns()[ fillIndex ];
            // Exactly Count entries are read, and kinds not listed are skipped by the default
            // branch.
            for( int i = 0; i < extendedFormat.Count; i++ ) {
                RecordData entry = extendedFormat.ReadEntry( ref position );
                RecordKind kind = entry.Kind;
                switch( kind ) {
                case RecordKind.ForegroundColor:
                    pattern.FgColor = ReadExtendedColor( pattern.FgColor, entry, model, ref fgColorCache );
                    continue;
                case RecordKind.BackgroundColor:
                    pattern.BgColor = ReadExtendedColor( pattern.BgColor, entry, model, ref bgColorCache );
                    continue;
                case RecordKind.GradientFill:
                    pattern.Gradient = ReadGradient( entry.Data );
                    if( pattern.Gradient.Stops.Length <= 0 ) {
                        continue;
                    }
                    // When the gradient has stops, the fill's current foreground is cached against
                    // the first stop's color, the stop BuildXfBytes writes as the foreground.
                    CacheIndexedColor( pattern.FgColor, model, ref fgColorCache, pattern.Gradient.Stops[ 0 ].Color );
                    continue;
                case RecordKind.TopBorderColor:
                    borders.Top.Color = ReadExtendedColor( borders.Top.Color, entry, model, ref topColorCache );
                    continue;
                case RecordKind.BottomBorderColor:
                    borders.Bottom.Color = ReadExtendedColor( borders.Bottom.Color, entry, model, ref bottomColorCache );
                    continue;
                case RecordKind.LeftBorderColor:
                    borders.Left.Color = ReadExtendedColor( borders.Left.Color, entry, model, ref leftColorCache );
                    continue;
                case RecordKind.RightBorderColor:
                    borders.Right.Color = ReadExtendedColor( borders.Right.Color, entry, model, ref rightColorCache );
                    continue;
                case RecordKind.DiagonalBorderColor:
                    borders.Diagonal.Color = ReadExtendedColor( borders.Diagonal.Color, entry, model, ref diagonalColorCache );
                    continue;
                case RecordKind.TextColor:
                    // The font is found through AdjustFontIndex, the same way CollectUsedColors
                    // and NeedsExtendedFormat find it.
                    FontEntry font = model.Fonts()[ AdjustFontIndex( model.Fonts() ) ];
                    font.SetColor( model.Fonts(), ReadExtendedColor( font.Color, entry, model, ref font.paletteState ) );
                    continue;
                case RecordKind.FontScheme:
                    FlexCel.Core.TFontScheme scheme = FlexCel.Core.TFontScheme.None;
                    // The first data byte chooses the scheme: 1 is major, 2 is minor, and anything
                    // else is none. WriteFontScheme writes the same values.
                    switch( entry.Data[ 0 ] ) {
                    case 1: scheme = FlexCel.Core.TFontScheme.Major; break;
                    case 2: scheme = FlexCel.Core.TFontScheme.Minor; break;
                    }
                    model.Fonts()[ AdjustFontIndex( model.Fonts() ) ].SetScheme( model.Fonts(), scheme );
                    continue;
                // Indent is the only kind that breaks out of the switch. Every other case
                // continues the loop and never reaches the indent assignment below.
                case RecordKind.Indent:
                    break;default:
                    continue;
                }
                // The indent is read from the entry's first two bytes and then cut to a byte, so
                // 300 would become 44.
                indent = ( byte )ByteBufferHelper.ReadUInt16( entry.Data, 0 );
            }
            // Update may return a different index than before, and keeping the returned values
            // keeps this record pointing at the edited entries.
            borderIndex = model.get_Borders().Update( borderIndex, borders );
            fillIndex = model.FillPatterns().Update( fillIndex, pattern );
        }
        /// <summary>
        /// Parses a gradient in the layout WriteGradient writes after its kind and size words. A
        /// type comes at offset 0, then either the linear angle at 4 or the four rectangle bounds
        /// at 12, 20, 28 and 36, then the stop count at 44, and 22-byte stops from 48. Any other
        /// type returns null.
        /// </summary>
        private FlexCel.Core.TExcelGradient ReadGradient( byte[] data ) {
            FlexCel.Core.TExcelGradient gradient = null;
            int kind = ByteBufferHelper.ReadUInt16( data, 0 );
            FlexCel.Core.TExcelRectangularGradient rectangular;
            if( kind == 0 ) {
                gradient = new FlexCel.Core.TExcelLinearGradient();
                ( ( FlexCel.Core.TExcelLinearGradient )( object )gradient ).RotationAngle = System.BitConverter.ToDouble( data, 4 );
            } else if( kind == 1 ) {
                rectangular = new FlexCel.Core.TExcelRectangularGradient();
                rectangular.Left = System.BitConverter.ToDouble( data, 12 );
                rectangular.Right = System.BitConverter.ToDouble( data, 20 );
                rectangular.Top = System.BitConverter.ToDouble( data, 28 );
                rectangular.Bottom = System.BitConverter.ToDouble( data, 36 );
                gradient = rectangular;
            } else {
                return null;
            }
            // The Stops array is sized from the count before it is filled, so a count of 0 gives
            // an empty array.
            gradient.Stops = new FlexCel.Core.TGradientStop[ ByteBufferHelper.ReadUInt16( data, 44 ) ];
            int position = 48;
            for( int i = 0; i < gradient.Stops.Length; i++ ) {
                // Within each stop, the color type comes first, the color value at offset 2, the
                // position at 6 and the tint at 14, matching the order WriteGradient writes them.
                gradient.Stops[ i ].Position = System.BitConverter.ToDouble( data, position + 6 );
                gradient.Stops[ i ].Color = FlexCel.Core.TExcelColor.FromExtendedBytes( data, position, position + 14, position + 2, false );
                position += 22;
            }
            return gradient;
        }
        /// <summary>
        /// Only colors whose type is neither the enum's zero value nor indexed need an extended
        /// entry. An indexed color fits the seven-bit fields of the main body.
        /// </summary>
        private bool NeedsExtendedColor( FlexCel.Core.TExcelColor color, FlexCel.Core.IFlexCelPalette palette ) {
            if(color.ColorType == 0 || color.ColorType == FlexCel.Core.TColorType.Indexed ) {
                return false;
            }
            return true;
        }
        /// <summary>
        /// Tells whether this record holds data the main body cannot carry: a non-indexed fill,
        /// border or font color, a gradient fill, a font scheme or an indent above 15. BuildXfBytes
        /// stores the answer in bit 25. The answer is false whenever the workbook's XlsBiffVersion
        /// is the Excel2003 value, whatever the record holds.
        /// </summary>
        internal bool NeedsExtendedFormat( WorkbookModel model ) {
            if( model.get_Workbook().XlsBiffVersion == FlexCel.Core.TXlsBiffVersion.Excel2003 ) {
                return false;
            }
            if( NeedsExtendedColor( model.FillPatterns()[ fillIndex ].FgColor, model.get_Workbook() ) ) {
                return true;
            }
            if( NeedsExtendedColor( model.FillPatterns()[ fillIndex ].BgColor, model.get_Workbook() ) ) {
                return true;
            }
            // A gradient needs the extended entry, because the main body writes it only as a solid
            // fill.
            if( model.FillPatterns()[ fillIndex ].Pattern == FlexCel.Core.TFlxPatternStyle.Gradient ) {
                return true;
            }
            if( NeedsExtendedColor( model.get_Borders()[ borderIndex ].Top.Color, model.get_Workbook() ) ) {
                return true;
            }
            if( NeedsExtendedColor( model.get_Borders()[ borderIndex ].Bottom.Color, model.get_Workbook() ) ) {
                return true;
            }
            if( NeedsExtendedColor( model.get_Borders()[ borderIndex ].Left.Color, model.get_Workbook() ) ) {
                return true;
            }
            if( NeedsExtendedColor( model.get_Borders()[ borderIndex ].Right.Color, model.get_Workbook() ) ) {
                return true;
            }
            if( NeedsExtendedColor( model.get_Borders()[ borderIndex ].Diagonal.Color, model.get_Workbook() ) ) {
                return true;
            }
            if( NeedsExtendedColor( model.Fonts()[ AdjustFontIndex( model.Fonts() ) ].Color, model.get_Workbook() ) ) {
                return true;
            }
            if(model.Fonts()[AdjustFontIndex(model.Fonts())].Scheme != 0 ) {
                return true;
            }
            if( indent > 15 ) {
                return true;
            }
            return false;
        }
        /// <summary>
        /// Each extended color entry takes 20 bytes, which is the length WriteExtendedColor writes:
        /// a kind and size header, type and tint words, a four-byte value and eight zero bytes.
        /// </summary>
        private void CountExtendedColor( FlexCel.Core.TExcelColor color, FlexCel.Core.IFlexCelPalette palette, ref int size, ref int count ) {
            if( NeedsExtendedColor( color, palette ) ) {
                count = count + 1;
                size = size + 20;
            }
        }
        /// <summary>
        /// Returns the byte length of the extended record this record would write, or 0 when it has
        /// nothing to add.
        /// </summary>
        internal int GetBiffSize( WorkbookModel model )
        {
            int count;
            return GetBiffSize(model, out count);
        }

        /// <summary>
        /// Counts entries and their sizes in the order WriteExtendedFormat writes them, so count
        /// and size must stay in step with that method. Example: an RGB foreground fill and indent
        /// 20 give count 2 and size 20 + 6, plus the 20-byte header, for 46.
        /// </summary>
        private int GetBiffSize(WorkbookModel model, out int count)
        {
            int size = 0;
            count = 0;
            CountExtendedColor(model.FillPatterns()[fillIndex].FgColor, model.get_Workbook(), ref size, ref count);
            CountExtendedColor(model.FillPatterns()[fillIndex].BgColor, model.get_Workbook(), ref size, ref count);
            FlexCel.Core.TFlxFillPattern pattern = model.FillPatterns()[fillIndex];
            // A gradient is counted whenever the fill carries one, with its length from
            // GetGradientSize.
            if (pattern.Gradient != null)
            {
                ++count;
                size += GetGradientSize(model.FillPatterns()[fillIndex].Gradient);
            }
            CountExtendedColor(model.get_Borders()[borderIndex].Top.Color, model.get_Workbook(), ref size, ref count);
            CountExtendedColor(model.get_Borders()[borderIndex].Bottom.Color, model.get_Workbook(), ref size, ref count);
            CountExtendedColor(model.get_Borders()[borderIndex].Left.Color, model.get_Workbook(), ref size, ref count);
            CountExtendedColor(model.get_Borders()[borderIndex].Right.Color, model.get_Workbook(), ref size, ref count);
            CountExtendedColor(model.get_Borders()[borderIndex].Diagonal.Color, model.get_Workbook(), ref size, ref count);
            CountExtendedColor(model.Fonts()[AdjustFontIndex(model.Fonts())].Color, model.get_Workbook(), ref size, ref count);
            // A font scheme entry takes 5 bytes and an indent entry 6, matching what
            // WriteFontScheme and WriteIndent write.
            if (model.Fonts()[AdjustFontIndex(model.Fonts())].Scheme != FlexCel.Core.TFontScheme.None)
            {
                ++count;
                size += 5;
            }
            if (indent > 15)
            {
                ++count;
                size += 6;
            }
            // With no entries there is no extended record at all. Otherwise the 20 header bytes
            // that WriteExtendedFormat writes before its entries are added.
            if (count == 0)
                return 0;
            return size + 20;
        }

        /// <summary>
        /// A gradient entry is 52 bytes plus 22 per stop: kind and size words, a four-byte type, 40
        /// bytes of angle or bounds, a four-byte count, and then the stops. Two stops give 96.
        /// </summary>
        private int GetGradientSize(FlexCel.Core.TExcelGradient gradient) {
            int stopCount = gradient.Stops == null ? 0 : gradient.Stops.Length;
            return 52 + 22 * stopCount;
        }

        /// <summary>
        /// Writes the extended record for the record at xfIndex when GetBiffSize finds anything to
        /// add. After the keyed pair comes a 20-byte header: the id 2173 again, 12 zero bytes, the
        /// index, a zero word and the entry count. Each entry writer below skips itself under the
        /// same test GetBiffSize used, which keeps the count correct.
        /// </summary>
        internal void WriteExtendedFormat(int xfIndex, IBinaryWriter writer, RecordWriteContext context) {
            int count;
            int size = GetBiffSize( context.Model, out count );
            if( count <= 0 ) {
                return;
            }
            // The size given here includes the 20 header bytes written next, so it must match
            // exactly what the method writes in total.
            writer.WriteKeyedPair( 2173, ( ushort )size );
            writer.WriteUInt16( 2173 );
            writer.Write( new byte[ 12 ], 12 );
            writer.WriteUInt16( ( ushort )xfIndex );
            writer.WriteUInt16( 0 );
            writer.WriteUInt16( ( ushort )count );
            WorkbookModel model = context.Model;
            // Entries go out in the order GetBiffSize counts them: fill colors, gradient, the five
            // border colors, text color, font scheme, indent.
            WriteExtendedColor( writer, RecordKind.ForegroundColor, model.FillPatterns()[ fillIndex ].FgColor, model.get_Workbook() );
            WriteExtendedColor( writer, RecordKind.BackgroundColor, model.FillPatterns()[ fillIndex ].BgColor, model.get_Workbook() );
            if( model.FillPatterns()[ fillIndex ].Gradient != null ) {
                WriteGradient( writer, model.FillPatterns() );
            }
            WriteExtendedColor( writer, RecordKind.TopBorderColor, model.get_Borders()[ borderIndex ].Top.Color, model.get_Workbook() );
            WriteExtendedColor( writer, RecordKind.BottomBorderColor, model.get_Borders()[ borderIndex ].Bottom.Color, model.get_Workbook() );
            WriteExtendedColor( writer, RecordKind.LeftBorderColor, model.get_Borders()[ borderIndex ].Left.Color, model.get_Workbook() );
            WriteExtendedColor( writer, RecordKind.RightBorderColor, model.get_Borders()[ borderIndex ].Right.Color, model.get_Workbook() );
            WriteExtendedColor( writer, RecordKind.DiagonalBorderColor, model.get_Borders()[ borderIndex ].Diagonal.Color, model.get_Workbook() );
            WriteExtendedColor( writer, RecordKind.TextColor, model.Fonts()[ AdjustFontIndex( model.Fonts() ) ].Color, model.get_Workbook() );
            WriteFontScheme( writer, model.Fonts()[ AdjustFontIndex( model.Fonts() ) ].Scheme );
            WriteIndent( writer );
        }

        /// <summary>
        /// Writes a gradient entry: kind 6 and its size, then type 0 with the angle and 32 zero
        /// bytes for a linear gradient, or type 1 with 8 zero bytes and the four bounds for a
        /// rectangular one, then the stop count and the stops. Any other gradient class raises an
        /// internal error.
        /// </summary>
        private void WriteGradient(IBinaryWriter writer, FillPatternList patterns) {
            FlexCel.Core.TFlxFillPattern pattern = patterns[fillIndex];
            FlexCel.Core.TExcelGradient gradient = pattern.Gradient;
            writer.WriteUInt16(6);
            writer.WriteUInt16((ushort)GetGradientSize(gradient));
            FlexCel.Core.TExcelLinearGradient linear = gradient as FlexCel.Core.TExcelLinearGradient;
            if (linear != null)
            {
                writer.WriteUInt32(0U);
                writer.Write(System.BitConverter.GetBytes(linear.RotationAngle), 8);
                writer.Write(new byte[32], 32);
            }
            else
            {
                FlexCel.Core.TExcelRectangularGradient excelRectangularGradient = gradient as FlexCel.Core.TExcelRectangularGradient;
                if (excelRectangularGradient == null)
                    ErrorHandler.ThrowException(FlexCel.XlsAdapter.XlsErr.ErrInternal, new object[0]);
                writer.WriteUInt32(1U);
                writer.Write(new byte[8], 8);
                writer.Write(System.BitConverter.GetBytes(excelRectangularGradient.Left), 8);
                writer.Write(System.BitConverter.GetBytes(excelRectangularGradient.Right), 8);
                writer.Write(System.BitConverter.GetBytes(excelRectangularGradient.Top), 8);
                writer.Write(System.BitConverter.GetBytes(excelRectangularGradient.Bottom), 8);
            }
            // A null stop list writes a count of 0 and no stops, matching GetGradientSize.
            if (gradient.Stops == null)
            {
                writer.WriteUInt32(0U);
            }
            else
            {
                writer.WriteUInt32((uint)gradient.Stops.Length);
                for (int index = 0; index < gradient.Stops.Length; ++index)
                {
                    FlexCel.Core.TExcelColor color = gradient.Stops[index].Color;
                    switch (color.ColorType)
                    {
                        case FlexCel.Core.TColorType.RGB:
                            writer.WriteUInt16(2);
                            uint num = (uint)color.RGB;
                            // Swaps the low and high bytes of the RGB value and sets the top byte
                            // to 255, so 0x112233 is written as 0xFF332211.
                            writer.WriteUInt32((uint)((int)num & 65280 | ((int)num & 16711680) >> 16 | ((int)num & 255) << 16 | -16777216));
                            break;
                        case FlexCel.Core.TColorType.Indexed:
                            writer.WriteUInt16(1);
                            // Indexed colors are written as their index plus 7, so index 1 becomes
                            // 8.
                            writer.WriteUInt32((uint)(color.Index - 1+8));
                            break;
                        case FlexCel.Core.TColorType.Theme:
                            writer.WriteUInt16(3);
                            writer.WriteUInt32((uint)color.Theme);
                            break;
                        case FlexCel.Core.TColorType.Automatic:
                            writer.WriteUInt16(0);
                            writer.WriteUInt32(0U);
                            break;
                    }
                    // Position and tint follow the color as eight-byte doubles, which gives 22
                    // bytes per stop.
                    writer.Write(System.BitConverter.GetBytes(gradient.Stops[index].Position), 8);
                    writer.Write(System.BitConverter.GetBytes(color.Tint), 8);
                }
            }
        }

        /// <summary>
        /// Writes nothing for indents up to 15, which fit the main body. A larger indent is written
        /// as kind 15 and size 6, with the value capped at 250, so an indent of 255 is written as
        /// 250.
        /// </summary>
        private void WriteIndent(IBinaryWriter writer) {
            if (indent < 16)
                return;
            writer.WriteUInt16(15);
            writer.WriteUInt16(6);
            ushort value = indent;
            if (value > 250)
                value = 250;
            writer.WriteUInt16(value);
        }

        /// <summary>
        /// Writes a five-byte entry for any non-zero scheme: kind 14, size 5, then one byte, which
        /// is 2 for minor, 1 for major and 0 for any other scheme.
        /// </summary>
        private void WriteFontScheme( IBinaryWriter writer, FlexCel.Core.TFontScheme scheme ) {
            if(scheme != 0 ) {
                writer.WriteUInt16( 14 );
                writer.WriteUInt16( 5 );
                FlexCel.Core.TFontScheme value = scheme;
                byte[] minorData, majorData;
                switch( value ) {
                case FlexCel.Core.TFontScheme.Minor:
                    IBinaryWriter minorWriter = writer;
                    minorData = new byte[ 1 ];
                    minorData[ 0 ] = 2;
                    minorWriter.Write( minorData, 1 );
                    return;
                case FlexCel.Core.TFontScheme.Major:
                    IBinaryWriter majorWriter = writer;
                    majorData = new byte[ 1 ];
                    majorData[ 0 ] = 1;
                    majorWriter.Write( majorData, 1 );
                    return;
                }
                IBinaryWriter noneWriter = writer;
                byte[] noneData = new byte[ 1 ];
                noneWriter.Write( noneData, 1 );
            }
        }
        
        /// <summary>
        /// Writes a 20-byte color entry when NeedsExtendedColor says the color needs one: kind,
        /// size 20, a color type word, the tint, a four-byte value and eight zero bytes. The types
        /// are 1 for indexed, 2 for RGB, 0 for automatic and 3 for theme. Indexed values are
        /// shifted by 7 and RGB values byte-swapped, the same as in WriteGradient.
        /// </summary>
        private void WriteExtendedColor(IBinaryWriter writer, RecordKind kind, FlexCel.Core.TExcelColor color, FlexCel.Core.IFlexCelPalette palette) {
            if (!this.NeedsExtendedColor(color, palette))
                return;
            writer.WriteUInt16((ushort)kind);
            writer.WriteUInt16(20);
            switch (color.ColorType)
            {
                case FlexCel.Core.TColorType.Indexed:
                    writer.WriteUInt16(1);
                    WriteTint(writer, color);
                    writer.WriteUInt32((uint)(color.Index - 1+8));
                    break;
                case FlexCel.Core.TColorType.RGB:
                    writer.WriteUInt16(2);
                    WriteTint(writer, color);
                    uint num = (uint)color.RGB;
                    writer.WriteUInt32((uint)((int)num & 65280 | ((int)num & 16711680) >> 16 | ((int)num & 255) << 16 | -16777216));
                    break;
                case FlexCel.Core.TColorType.Automatic:
                    writer.WriteUInt16(0);
                    WriteTint(writer, color);
                    writer.WriteUInt32(0U);
                    break;

                case FlexCel.Core.TColorType.Theme:
                    writer.WriteUInt16(3);
                    WriteTint(writer, color);
                    writer.WriteUInt32((uint)color.Theme);
                    break;
                                default:
                    break;
            }
            // These eight zero bytes bring the entry up to the 20 bytes given as its size.
            writer.WriteUInt32(0U);
            writer.WriteUInt32(0U);
        }

        /// <summary>
        /// Scales the tint from the range -1 to 1 onto a signed 16-bit value and clamps values
        /// outside that range to ±32767. Example: 0.5 gives Math.Round(16383.5), which rounds to
        /// even, 16384. -0.25 gives -8192, which is written as its two's complement, 57344.
        /// </summary>
        private static void WriteTint(IBinaryWriter writer, FlexCel.Core.TExcelColor color) {
            short tint;
            if (color.Tint > 1.0)
                tint = 32767;
            else if (color.Tint < -1.0)
                tint = -32767;
            else
                tint = (short)System.Math.Round(color.Tint * short.MaxValue);
            writer.WriteUInt16((ushort)tint);
        }

        /// <summary>
        /// Places this record in the model's XF table.
        /// </summary>
        internal override void AddTo( WorkbookModel model, ApplyContext context ) {
            model.GetXfTable().Add( this );
        }
        /// <summary>
        /// Passes the field by ref so the helper can set the field itself.
        /// </summary>
        internal void AddExtensionData( FormatItem item ) {
            ObjectList.Add( ref extensions, item );
        }
    }
}
