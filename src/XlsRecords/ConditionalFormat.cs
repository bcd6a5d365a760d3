/*
 * Reads, holds, evaluates and writes one conditional-format rule stored as a binary record. The
 * record is a header with kind, comparison operator and two formula lengths, then a flags word,
 * optional font, border and pattern blocks, and the formula tokens. Load parses the formulas and
 * format blocks and also keeps the flag-and-block bytes; GetData copies those back on write when
 * present and otherwise rebuilds them through WriteFormatBlocks. Evaluate decides whether the rule
 * matches a cell, and ApplyFormat overlays its settings on a cell format. The collection class
 * forwards formula shifts and reference updates to every rule and applies only the first rule that
 * matches a cell.
 */
namespace XlsRecords{using System;using FlexCel.Core;internal class ConditionalFormat:BiffRecord{


int recordId;
bool isFormulaCondition;
TConditionType conditionType;
Support.ParsedTokens formula1;
Support.ParsedTokens formula2;
TConditionalFormatDef formatDef;
/// <summary>
/// Bytes from offset 6 up to the first formula, kept by Load; while non-null they are written back
/// verbatim instead of being regenerated from formatDef.
/// </summary>
byte[]rawFormatData=null;
ConditionalFormat(int id){recordId=id;}
ConditionalFormat(NamedRangeList names,int id,byte[]data,Support.FormulaOptions options):this(id){Load(names,data,options);}
internal static ConditionalFormat Create(NamedRangeList names,int id,byte[]data,Support.FormulaOptions options){return new ConditionalFormat(names,id,data,options);}
internal override int GetRecordId(){return recordId;}
#region Sharing Code
/// <summary>
/// Builds the flags word: a set bit in 10–13 (border left, right, top, bottom) or 16–18 (pattern
/// style, foreground, background) means that part is not applied, and bits 26, 28 and 29 announce
/// the font, border and pattern blocks. A format without HasFormat yields 0.
/// </summary>
static long GetApplyFlags(TConditionalFormatDefStandard fmt){if (!fmt.HasFormat) return 0;
// 1023 sets bits 0 through 9.
long r=1023;
if (!fmt.ApplyBorderLeft) r |= 1024;
if (!fmt.ApplyBorderRight) r |= 2048;
if (!fmt.ApplyBorderTop) r |= 4096;
if (!fmt.ApplyBorderBottom) r |= 8192;
// 49152 sets bits 14 and 15; bits 19 to 21 are likewise always set below.
r |= 49152;
if (!fmt.ApplyPatternStyle) r |= 65536;
if (!fmt.ApplyPatternFg) r |= 131072;
if (!fmt.ApplyPatternBg) r |= 262144;
r|=(1<<19)+(1<<20)+(1<<21);
if (fmt.HasFontBlock) r |= 1<<26;
if (fmt.HasBorderBlock) r |= 1<<28;
if (fmt.HasPatternBlock) r |= 1<<29;
return r;
}
/// <summary>
/// Fills the flags word at offset 6 and the blocks from offset 12 on, in the fixed order font,
/// border, pattern. Returns the offset just past the last block, where the first formula goes; the
/// Read*Block methods use the same offsets.
/// </summary>
static int WriteFormatBlocks(IFlexCelPalette palette, TConditionalFormatDefStandard fmt, bool hasFont, bool hasBorder, bool hasPattern,byte[] data){
ByteBufferHelper.WriteUInt32(data, 6, GetApplyFlags(fmt));
int index=12;
if (hasFont)
{
// 0xFFFFFFFF marks the size as not set; ReadFontBlock treats that value as no size.
if (fmt.ApplyFontSize20) ByteBufferHelper.WriteUInt32(data, index+64, fmt.FontSize20); else ByteBufferHelper.WriteUInt32(data, index+64, 0xffffffff);

if (fmt.ApplyFontStyleBoldAndItalic)
{
if ((fmt.FontStyle & TFlxFontStyles.Italic) != 0) data[index+68] |=2; else data[index+68] &=255-2; 
// Weight 700 for bold and 400 otherwise; reading treats any weight above 600 as bold.
if ((fmt.FontStyle & TFlxFontStyles.Bold) != 0) ByteBufferHelper.WriteUInt16(data, index+72, 700); else ByteBufferHelper.WriteUInt16(data, index+72, 400);
}
if (fmt.ApplyFontStyleStrikeout)
{
if ((fmt.FontStyle & TFlxFontStyles.StrikeOut) != 0) data[index+68] |= 0x80; else data[index+68] &=255-0x80; 
}

if (fmt.ApplyFontStyleSubSuperscript)
{
if ((fmt.FontStyle & TFlxFontStyles.Superscript) == 0) data[index+74] &=255-1; else data[index+74] = 1;
if ((fmt.FontStyle & TFlxFontStyles.Subscript) != 0) data[index+74] =2; else data[index+74] &=255-2;
}

if (fmt.ApplyFontUnderline)
{
switch (fmt.FontUnderline)
{
case TFlxUnderline.None:
data[index+76] &=255-1; 
break;
case TFlxUnderline.Single:
data[index+76] = 1; 
break;
case TFlxUnderline.Double:
data[index+76] = 2; 
break;
case TFlxUnderline.SingleAccounting:
data[index+76] = 33; 
break;
case TFlxUnderline.DoubleAccounting:
data[index+76] = 34; 
break;
}

}
if (fmt.ApplyFontColor) ByteBufferHelper.WriteUInt32(data, index+80, fmt.FontColor.ToColorIndex(palette, Support.BorderStyle.Foreground)); else ByteBufferHelper.WriteUInt32(data, index+80, 0xffffffff);
// The masks at +88, +92 and +96 flag unapplied attributes: value 2 in +88 for bold/italic, 0x80
// for strikeout, +92 for sub/superscript and +96 for underline. ReadFontBlock applies an attribute
// only when its mask is clear.
data[index+88] = 0x18;
if (!fmt.ApplyFontStyleBoldAndItalic) data[index+88] |= 2; //Not applicable
if (!fmt.ApplyFontStyleStrikeout) data[index+88] |= 0x80; //Not applicable
if (!fmt.ApplyFontStyleSubSuperscript) data[index+92] |= 1; //Not applicable
if (!fmt.ApplyFontUnderline) data[index+96] |= 1; //Not applicable
data[index+116]=1;
// The font block is 118 bytes, the same gap BorderBlockOffset leaves.
index+=118;
}
if (hasBorder)
{
// Each byte packs two 4-bit styles: left in the low nibble and right in the high one, then top and
// bottom in the next byte.
byte m = 0;
if (fmt.ApplyBorderLeft) m |= (byte)((int)(fmt.BorderLeft.Style)&15);
if (fmt.ApplyBorderRight) m |= (byte)(((int)(fmt.BorderRight.Style)&15)<<4);
data[index] = m;

m = 0;
if (fmt.ApplyBorderTop) m |= (byte)((int)(fmt.BorderTop.Style)&15);
if (fmt.ApplyBorderBottom) m |= (byte)(((int)(fmt.BorderBottom.Style)&15)<<4);
data[index+1] = m;


// Colour indexes take 7 bits each: left in bits 0–6 and right in bits 7–13 of one 16-bit word, top
// and bottom likewise in the next. ReadBorderBlock reads both words back as one 32-bit value.
int bc = 0;
if (fmt.ApplyBorderLeft) bc = fmt.BorderLeft.Color.ToColorIndex(palette,  Support.BorderStyle.Border);
if (fmt.ApplyBorderRight) bc|= fmt.BorderRight.Color.ToColorIndex(palette,  Support.BorderStyle.Border) << 7;
ByteBufferHelper.WriteUInt16(data,index+2, bc);

bc = 0;
if (fmt.ApplyBorderTop) bc = fmt.BorderTop.Color.ToColorIndex(palette,  Support.BorderStyle.Border);
if (fmt.ApplyBorderBottom) bc|= fmt.BorderBottom.Color.ToColorIndex(palette,  Support.BorderStyle.Border) << 7;
ByteBufferHelper.WriteUInt16(data,index+4, bc);
index+=8;
}
if (hasPattern)
{
if (fmt.ApplyPatternStyle)
{
// Stored as style minus one in bits 2–7 of the second byte. For example, style value 3 gives t = 2
// and byte 8, and ReadPatternBlock recovers (8 >> 2) + 1 = 3.
int t =(int)fmt.PatternStyle-1;
data[index+1]=(byte)((t << 2) &252);
}

int bc = 0;
// Foreground in bits 0–6, background in bits 7–13, each masked to 7 bits so they cannot overlap.
if (fmt.ApplyPatternFg) bc = fmt.PatternFgColor.ToColorIndex(palette,  Support.BorderStyle.Border) & 127;
if (fmt.ApplyPatternBg) bc+= (fmt.PatternBgColor.ToColorIndex(palette,  Support.BorderStyle.Background) & 127) << 7;
ByteBufferHelper.WriteUInt16(data,index+2, bc);
index+=4;
}
return index;
}
/// <summary>
/// Serializes the whole record body and reports its length in size. With sizeOnly it computes only
/// the length and returns null, which is how GetDataSize works without a palette. Formula bytes
/// always follow the format part, formula1 first.
/// </summary>
byte[] GetData(NamedRangeList names, IFlexCelPalette palette, bool sizeOnly, out int size)
{
size=0;
byte[]  by1= null;
byte[]  by2= null;

TConditionalFormatDefStandard nf = null;
byte ncompType=0;
byte ntype=0;

int l1=0;
int l2=0;


if (!isFormulaCondition)
{
if (formula1 != null) by1 = FormulaSerializer.Serialize(names, formula1, ChartKind.Copy, out l1);
if (formula2 != null) by2 = FormulaSerializer.Serialize(names, formula2, ChartKind.Copy, out l2);
// Kind 1 compares the cell against the formulas with the stored operator; kind 2 evaluates
// formula1 alone and never writes formula2.
ntype =1;
ncompType=(byte)conditionType;
}
else
{
if (formula1 != null) by1 = FormulaSerializer.Serialize(names, formula1, ChartKind.Copy, out l1);
ntype =2;
}

nf= formatDef as TConditionalFormatDefStandard;

if (ntype == 0) return null; //Nothing to write. This format is wrong..

bool hasFont = nf.HasFontBlock;
bool hasBorder = nf.HasBorderBlock;
bool hasPattern = nf.HasPatternBlock;


int dataLen;
if (rawFormatData == null)
{
dataLen=0;
if (by1 != null) dataLen+= by1.Length;
if (by2 != null) dataLen+= by2.Length;
if (hasFont) dataLen+=118;
if (hasBorder) dataLen+=8;
if (hasPattern) dataLen+=4;
// 12 covers the 6-byte header, the 4-byte flags word and two more bytes before the first block;
// e.g. font plus pattern and no formulas gives 12 + 118 + 4 = 134.
size = 12 + dataLen;
}
else
{
// The kept bytes already hold the flags and every block, so only the 6-byte header and the
// formulas are added.
size = 6 + rawFormatData.Length;
if (by1 != null) size+= by1.Length;
if (by2 != null) size+= by2.Length;
}
if (sizeOnly) return null;

byte[]  by = new byte[size];
by[0] = ntype;
by[1] = ncompType;
// A formula length stays zero in the header when that formula is absent, which Load reads as no
// formula.
if (by1 != null) ByteBufferHelper.WriteUInt16(by, 2, l1);
if (by2 != null) ByteBufferHelper.WriteUInt16(by, 4, l2);


int ofs;
if (rawFormatData != null)
{
ofs=6 + rawFormatData.Length;
System.Array.Copy(rawFormatData, 0, by,6, rawFormatData.Length);
}
else
{
ofs=WriteFormatBlocks(palette,  nf, hasFont,  hasBorder,  hasPattern, by);
}
// formula2 goes right after formula1, matching Formula2Offset.
if (by1!=null) {System.Array.Copy(by1, 0, by,ofs, by1.Length);ofs+=by1.Length;}
if (by2!=null) System.Array.Copy(by2, 0, by,ofs, by2.Length);
return by;

}

/// <summary>
/// Decodes the font block at offset 12 into nf, setting each Apply flag only when the record marks
/// that attribute as applied. The caller checks ContainsFontBlock first.
/// </summary>
static void ReadFontBlock(byte[]data, TConditionalFormatDefStandard nf){

int index=FontBlockOffset();
long am =ByteBufferHelper.ReadUInt32(data, index+64);
if (am != 0xffffffff) {nf.ApplyFontSize20 =true; nf.FontSize20 = (int)am;}

long bb = ByteBufferHelper.ReadUInt32(data, index+68);

long cm = ByteBufferHelper.ReadUInt32(data, index+88);
if ((cm & 2) == 0)
{
nf.ApplyFontStyleBoldAndItalic=true;
if ((bb & 2) != 0) nf.FontStyle |= TFlxFontStyles.Italic;
int bo = ByteBufferHelper.ReadUInt16(data, index+72);
if (bo> 600) nf.FontStyle |= TFlxFontStyles.Bold;
}

if ((cm & 0x80) == 0)
{
nf.ApplyFontStyleStrikeout=true;
if ((bb & 0x80) != 0) nf.FontStyle |= TFlxFontStyles.StrikeOut;
}

// Sub/superscript is applied only when the whole 32-bit mask at +92 is zero, not just one bit of
// it.
long dm = ByteBufferHelper.ReadUInt32(data, index+92);
if (dm == 0)
{
nf.ApplyFontStyleSubSuperscript=true;
int bo = ByteBufferHelper.ReadUInt16(data, index+74);
if (bo == 1) nf.FontStyle |= TFlxFontStyles.Superscript;
if (bo == 2) nf.FontStyle |= TFlxFontStyles.Subscript;
}

nf.ApplyFontUnderline = ( ByteBufferHelper.ReadUInt32(data, index+96) == 0);
if (nf.ApplyFontUnderline)
{
byte tu = data[index+76];
switch (tu)
{
case 1:
nf.FontUnderline = TFlxUnderline.Single; 
break;
case 2:
nf.FontUnderline = TFlxUnderline.Double; 
break;
case 33:
nf.FontUnderline = TFlxUnderline.SingleAccounting; 
break;
case 34:
nf.FontUnderline = TFlxUnderline.DoubleAccounting; 
break;
// Any unknown underline code reads as None.
default:
nf.FontUnderline = TFlxUnderline.None; 
break;
}

}

// 0xFFFFFFFF means no font colour; any other value is taken as a colour index.
long dm1 = ByteBufferHelper.ReadUInt32(data, index+80);
nf.ApplyFontColor = (dm1 != 0xffffffff);
if (nf.ApplyFontColor) nf.FontColor = TExcelColor.FromColorIndex((int)dm1);
}

/// <summary>
/// A side is applied only when its bit (0x400 left, 0x800 right, 0x1000 top, 0x2000 bottom) is
/// clear in the flags word.
/// </summary>
void ReadBorderBlock(byte[]data, TConditionalFormatDefStandard nf){
int index=BorderBlockOffset(data);
long m = GetFlags(data);

byte bl = data[index];
byte bt = data[index+1];
// One 32-bit read covers both colour words written by WriteFormatBlocks: left bits 0–6, right
// 7–13, top 16–22, bottom 23–29.
long bv = ByteBufferHelper.ReadUInt32(data, index+2);

if ((m & 0x400) == 0)
{
nf.ApplyBorderLeft = true;
nf.BorderLeft = new TFlxOneBorder((TFlxBorderStyle)(bl & 15), TExcelColor.FromColorIndex((int)(bv & 127)));
}

if ((m & 0x800) == 0)
{
nf.ApplyBorderRight = true;
nf.BorderRight = new TFlxOneBorder((TFlxBorderStyle)((bl & 0xf0) >> 4), TExcelColor.FromColorIndex((int)(bv >> 7 & 127)));
}

if ((m & 0x1000) == 0)
{
nf.ApplyBorderTop = true;
nf.BorderTop = new TFlxOneBorder((TFlxBorderStyle)(bt & 15), TExcelColor.FromColorIndex((int)(bv >> 16 & 127)));
}

if ((m & 0x2000) == 0)
{
nf.ApplyBorderBottom = true;
nf.BorderBottom = new TFlxOneBorder((TFlxBorderStyle)((bt & 0xf0) >> 4), TExcelColor.FromColorIndex((int)(bv >> 23 & 127)));
}

}

/// <summary>
/// Pattern style, foreground and background are applied only when flag bits 0x10000, 0x20000 and
/// 0x40000 respectively are clear.
/// </summary>
void ReadPatternBlock(byte[]data, TConditionalFormatDefStandard nf){

int index=PatternBlockOffset(data);
long m = GetFlags(data);

int bc = ByteBufferHelper.ReadUInt16(data, index+2);

if ((m & 0x10000) == 0)
{
nf.ApplyPatternStyle=true;
int i1 = data[index+1];
i1 = (i1 & 0xfc)>>2;
nf.PatternStyle = (TFlxPatternStyle)(i1 + 1);
}

if ((m & 0x20000) == 0)
{
nf.ApplyPatternFg = true;
nf.PatternFgColor = TExcelColor.FromColorIndex((bc & 127));
}

if ((m & 0x40000) == 0)
{
nf.ApplyPatternBg = true;
nf.PatternBgColor = TExcelColor.FromColorIndex((bc >> 7 & 127));
}
}

/// <summary>
/// Starts from an empty definition, so a block absent from the flags leaves its Apply flags unset.
/// </summary>
TConditionalFormatDefStandard ReadFormatDef(byte[]data){
TConditionalFormatDefStandard nf = new TConditionalFormatDefStandard();
if (ContainsFontBlock(data)) ReadFontBlock(data, nf);
if (ContainsBorderBlock(data)) ReadBorderBlock(data, nf);
if (ContainsPatternBlock(data)) ReadPatternBlock(data, nf);
return nf;
}

/// <summary>
/// Validates lengths, parses formula1, reads the format, keeps the raw format bytes, and then, only
/// for kind 1, parses formula2 and the operator. Kinds other than 1 and 2 leave isFormulaCondition
/// false with no formula2.
/// </summary>
internal void Load(NamedRangeList names,byte[]data, Support.FormulaOptions options){
// Must run first, since every offset below depends on the flags and lengths it validates.
CheckRecordSize(data);
FormulaTokenParser xp = new FormulaTokenParser();
formula1 = GetFormula1Length(data) == 0? null: xp.Parse(names, -1, -1, data,Formula1Offset(data),GetFormula1Length(data), true, options);

formula2 = null;
formatDef = ReadFormatDef(data);
// Length is the total minus the 6-byte header minus both formulas, i.e. bytes 6 up to
// Formula1Offset. For example, a 40-byte record with 10 and 8 formula bytes keeps 16 bytes.
rawFormatData=new byte[data.Length - 6 -GetFormula1Length(data) - GetFormula2Length(data)];
System.Array.Copy(data, 6, rawFormatData, 0, rawFormatData.Length);

isFormulaCondition=false;
byte n = GetConditionKind(data);
switch (n) 
{
case 1:
xp = new FormulaTokenParser();
formula2 = GetFormula2Length(data) == 0? null: xp.Parse(names, -1, -1, data,Formula2Offset(data),GetFormula2Length(data), true, options);


conditionType = (TConditionType)GetComparisonOperator(data);
isFormulaCondition=false;
break;
case 2:
isFormulaCondition=true;
break;
}
}
static byte GetConditionKind(byte[]data){return data[0];}
static byte GetComparisonOperator(byte[]data){return data[1];}
static int GetFormula1Length(byte[]data){return ByteBufferHelper.ReadUInt16(data, 2);}
static int GetFormula2Length(byte[]data){return ByteBufferHelper.ReadUInt16(data, 4);}
static long GetFlags(byte[]data){return ByteBufferHelper.ReadUInt32(data, 6);}
static bool ContainsFontBlock(byte[]data){return ((GetFlags(data) & (1<<26)) != 0);}
static bool ContainsBorderBlock(byte[]data){return ((GetFlags(data) & (1<<28)) != 0);}
static bool ContainsPatternBlock(byte[]data){return ((GetFlags(data) & (1<<29)) != 0);}
/// <summary>
/// The first block always starts at 12, whether or not a font block is present.
/// </summary>
static int FontBlockOffset(){return 6+6;}
static int BorderBlockOffset(byte[]data)
{
if (ContainsFontBlock(data)) return FontBlockOffset()+118;
return FontBlockOffset();
}
/// <summary>
/// Each offset adds the size of the preceding block only when its flag bit is set; with all three
/// blocks formula1 starts at 12 + 118 + 8 + 4 = 142.
/// </summary>
int PatternBlockOffset(byte[]data)
{
if (ContainsBorderBlock(data)) return BorderBlockOffset(data)+8;
return BorderBlockOffset(data);
}
int Formula1Offset(byte[]data)
{
if (ContainsPatternBlock(data)) return PatternBlockOffset(data)+4;
return PatternBlockOffset(data);
}

int Formula2Offset(byte[]data)
{
return Formula1Offset(data)+GetFormula1Length(data);
}

void CheckRecordSize(byte[]data)
{
// The length test comes before Formula1Offset in the || chain, so the flags word at bytes 6–9 is
// never read from a record shorter than 12 bytes.
if (data == null || data.Length < FontBlockOffset() || (long)Formula1Offset(data) + GetFormula1Length(data) + GetFormula2Length(data) > data.Length)
throw new FormatException("Invalid conditional format record.");
}

/// <summary>
/// Writes the id and body length as a pair, followed by the body.
/// </summary>
internal override void WriteTo(IBinaryWriter writer, RecordWriteContext context, int row){
int l;
byte[]by= GetData(context.Workbook.GetNamedRanges(), context.Palette, false, out l);
// A null body means the rule is left out of the output.
if (by == null) return; //Like remove CF.
writer.WriteKeyedPair((ushort)recordId, (ushort)by.Length); 
writer.Write(by, by.Length);
}




internal override int GetDataSize(){
int l;
GetData(null, null, true, out l);
return l;
}
/// <summary>
/// Adds the 4 bytes of the id/length pair that WriteTo emits before the body.
/// </summary>
internal override int GetRecordSize(){return GetDataSize()+4;}

protected override BiffRecord Clone(ObjectLinkInfo linkInfo)
{
// MemberwiseClone leaves formatDef and rawFormatData shared between original and copy. Only the
// token lists are cloned, so the copy's formulas can be shifted independently.
ConditionalFormat nb=(ConditionalFormat) this.MemberwiseClone();
if (formula1 !=null) nb.formula1= formula1.Clone();
if (formula2 !=null) nb.formula2= formula2.Clone();
return nb;
}

/// <summary>
/// Adjusts references for inserted or moved cells, passing zero for both deltas. A token that
/// cannot be adjusted is rethrown as an invalid-expression error naming that token.
/// </summary>
static void ShiftFormula(Support.ParsedTokens formula, TXlsCellRange fromRange, int sourceTop, int sourceLeft, int rowShift, int colShift, int rowDelta, int colDelta, ObjectLinkInfo linkInfo)
{
try
{
FormulaTools.AdjustRangeForInsert(formula, fromRange,  sourceTop,  sourceLeft,  rowShift, colShift, rowDelta, colDelta, linkInfo, true, null);
}
catch (FlexCel.XlsAdapter.ETokenException ex){ErrorHandler.ThrowException(FlexCel.XlsAdapter.XlsErr.ErrInvalidExpression, ex.Token);}
}

internal void ShiftFormulas(TXlsCellRange fromRange, int sourceTop, int sourceLeft, int rowShift, int colShift, ObjectLinkInfo linkInfo) 
{
if (formula1 != null) ShiftFormula(formula1, fromRange,  sourceTop,  sourceLeft,  rowShift, colShift, 0, 0, linkInfo);
if (formula2 != null) ShiftFormula(formula2, fromRange,  sourceTop,  sourceLeft,  rowShift, colShift, 0, 0, linkInfo);
}

/// <summary>
/// Same error wrapping as ShiftFormula, but for translation through AdjustRangeForDelete.
/// </summary>
static void TranslateFormula(Support.ParsedTokens formula, TXlsCellRange fromRange, int sourceTop, int sourceLeft, int destTop, int destLeft, ObjectLinkInfo linkInfo)
{
try
{
FormulaTools.AdjustRangeForDelete(formula, fromRange,  sourceTop,  sourceLeft,  destTop, destLeft, linkInfo, null);
}
catch (FlexCel.XlsAdapter.ETokenException ex){ErrorHandler.ThrowException(FlexCel.XlsAdapter.XlsErr.ErrInvalidExpression, ex.Token);}
}

internal void TranslateFormulas(TXlsCellRange fromRange, int sourceTop, int sourceLeft, int destTop, int destLeft, ObjectLinkInfo linkInfo) 
{
if (formula1 != null) TranslateFormula(formula1, fromRange,  sourceTop,  sourceLeft,  destTop, destLeft, linkInfo);
if (formula2 != null) TranslateFormula(formula2, fromRange,  sourceTop,  sourceLeft,  destTop, destLeft, linkInfo);
}



/// <summary>
/// A missing formula yields ErrNA, which IsTrue and TryCompare both treat as no match.
/// </summary>
object EvaluateFormula1(ExcelFile xls, int sheet, int cell, int col)
{
if (formula1== null) return TFlxFormulaErrorValue.ErrNA;
Support.EvalContext c=new Support.EvalContext(xls, sheet, 0,0,0,0, cell, col, true);
return FormulaRecord.Evaluate(formula1, c);

}

object EvaluateFormula2(ExcelFile xls, int sheet, int cell, int col)
{
if (formula2== null) return TFlxFormulaErrorValue.ErrNA;
Support.EvalContext c=new Support.EvalContext(xls, sheet, 0,0,0,0, cell, col, true);
return FormulaRecord.Evaluate(formula2, c);
}

/// <summary>
/// Null, error values, values that cannot be converted, and a FormatException during conversion all
/// count as false.
/// </summary>
static bool IsTrue(object value)
{
if (value == null) return false;
if (value is TFlxFormulaErrorValue) return false;
bool vBool=false;
try
{
if (!Support.FormulaNode.TryConvertToBoolean(value, out vBool)) return false;
}
catch (FormatException) {return false;}
return vBool;
}

/// <summary>
/// Fails on an error value in value1 or an error result from the comparison; otherwise t is the
/// comparison result with value1 on the left.
/// </summary>
static bool TryCompare(object value1, object value2, out int t)
{
t=0;
if (value1 is TFlxFormulaErrorValue) return false;
object comp = Support.FormulaNode.CompareValues(value1, value2);
if (comp is TFlxFormulaErrorValue) return false;
t= Convert.ToInt32(comp);
return true;
}


/// <summary>
/// Kind 2 rules match when formula1 is true. Kind 1 rules compare the recalculated cell value
/// against the formulas, and any error along the way means no match.
/// </summary>
internal bool Evaluate(ExcelFile xls, int sheet, int cell, int col)
{
if (isFormulaCondition) //Formula or Constant value
{
object value = EvaluateFormula1(xls, sheet, cell, col);
return IsTrue(value);
}
else //Conditional format relative to cell
{

// RecalcCellValue gets cell+1 and col+1, while the formula evaluation context gets cell and col as
// given.
object cellValue = xls.RecalcCellValue(sheet,cell+1, col+1, new Support.EvalOptions(), default(Support.CellInfo));
if (cellValue is TFlxFormulaErrorValue) return false;
int t1;
int t2;
// t is the formula value compared to the cell, so the operators read mirrored: GreaterThan needs
// t1 < 0, meaning the cell is above the formula value.
switch (conditionType)
{
case TConditionType.Between:
if (!TryCompare(EvaluateFormula1(xls, sheet, cell, col), cellValue, out t1)) return false;
if (!TryCompare(EvaluateFormula2(xls, sheet, cell, col), cellValue, out t2)) return false;
// Holds when the cell sits on or between the bounds in either order. For example, bounds 10 and 1
// with cell 5 give t1 positive and t2 negative, a negative product.
return (t1*t2 <= 0);

case TConditionType.NotBetween:
if (!TryCompare(EvaluateFormula1(xls, sheet, cell, col), cellValue, out t1)) return false;
if (!TryCompare(EvaluateFormula2(xls, sheet, cell, col), cellValue, out t2)) return false;
// NotBetween needs both bounds on the same side of the cell.
return (t1*t2 > 0);

case TConditionType.Equal:
if (!TryCompare(EvaluateFormula1(xls, sheet, cell, col), cellValue, out t1)) return false;
return t1 == 0;

case TConditionType.NotEqual:
if (!TryCompare(EvaluateFormula1(xls, sheet, cell, col), cellValue, out t1)) return false;
return t1 != 0;

case TConditionType.GreaterThan:
if (!TryCompare(EvaluateFormula1(xls, sheet, cell, col), cellValue, out t1)) return false;
return t1 < 0;

case TConditionType.LessThan:
if (!TryCompare(EvaluateFormula1(xls, sheet, cell, col), cellValue, out t1)) return false;
return t1 > 0;

case TConditionType.GreaterOrEqual:
if (!TryCompare(EvaluateFormula1(xls, sheet, cell, col), cellValue, out t1)) return false;
return t1 <= 0;

case TConditionType.LessOrEqual:
if (!TryCompare(EvaluateFormula1(xls, sheet, cell, col), cellValue, out t1)) return false;
return t1 >= 0;

}
// Any other condition type never matches.
return false;
}
}


/// <summary>
/// Overlays only the blocks the definition has, and within them only the applied attributes.
/// FillPattern is passed by ref so the updated value is stored back into f.
/// </summary>
internal void ApplyFormat(TFlxFormat f)
{
TConditionalFormatDefStandard nf = formatDef as TConditionalFormatDefStandard;
if (nf.HasFontBlock) ApplyFont(nf, f.Font);
if (nf.HasBorderBlock) ApplyBorders(nf, f.Borders);
if (nf.HasPatternBlock) ApplyPattern(nf, ref f.FillPattern);
}

/// <summary>
/// Each style pair is set or cleared explicitly, so a rule can also turn a style off.
/// </summary>
static void ApplyFont(TConditionalFormatDefStandard cf, TFlxFont f)
{
if (cf.ApplyFontSize20) f.Size20 = cf.FontSize20;

if (cf.ApplyFontStyleBoldAndItalic)
{
if ((cf.FontStyle & TFlxFontStyles.Italic) != 0) f.Style |= TFlxFontStyles.Italic; else f.Style &= ~TFlxFontStyles.Italic;
if ((cf.FontStyle & TFlxFontStyles.Bold) != 0) f.Style |= TFlxFontStyles.Bold; else f.Style &= ~TFlxFontStyles.Bold;
}
if (cf.ApplyFontStyleStrikeout)
{
if ((cf.FontStyle & TFlxFontStyles.StrikeOut) != 0) f.Style |= TFlxFontStyles.StrikeOut; else f.Style &= ~TFlxFontStyles.StrikeOut;
}
if (cf.ApplyFontStyleSubSuperscript)
{
if ((cf.FontStyle & TFlxFontStyles.Superscript) != 0) f.Style |= TFlxFontStyles.Superscript; else f.Style &= ~TFlxFontStyles.Superscript;
if ((cf.FontStyle & TFlxFontStyles.Subscript) != 0) f.Style |= TFlxFontStyles.Subscript; else f.Style &= ~TFlxFontStyles.Subscript;
}
if (cf.ApplyFontUnderline) f.Underline = cf.FontUnderline;
if (cf.ApplyFontColor) f.Color = cf.FontColor;

}

static void ApplyBorders(TConditionalFormatDefStandard cf, TFlxBorders b)
{
if (cf.ApplyBorderLeft) b.Left= cf.BorderLeft;
if (cf.ApplyBorderTop) b.Top= cf.BorderTop;
if (cf.ApplyBorderRight) b.Right= cf.BorderRight;
if (cf.ApplyBorderBottom) b.Bottom= cf.BorderBottom;
}

static void ApplyPattern(TConditionalFormatDefStandard cf, ref TFlxFillPattern p)
{
if (cf.ApplyPatternStyle) p.Pattern= cf.PatternStyle;
if (cf.ApplyPatternFg) p.FgColor= cf.PatternFgColor;
if (cf.ApplyPatternBg) p.BgColor= cf.PatternBgColor;
if (cf.ApplyPatternBg && p.Pattern == TFlxPatternStyle.Solid) p.FgColor= cf.PatternBgColor; //a conditional format keeps the color of a solid fill as its background.
// Colours without a style switch the fill to Automatic.
if (!cf.ApplyPatternStyle && (cf.ApplyPatternFg || cf.ApplyPatternBg)) p.Pattern = TFlxPatternStyle.Automatic;
}
#endregion

/// <summary>
/// Moves row references in both formulas according to the change notice.
/// </summary>
internal void UpdateReferences(ChangeNotice notice)
{
if (formula1 != null) FormulaTools.ShiftFormulaRows(formula1, notice);
if (formula2 != null) FormulaTools.ShiftFormulaRows(formula2, notice);
}
}
/// <summary>
/// List of rules; the shift, translate and update methods forward the call to every rule in turn.
/// </summary>
internal class ConditionalFormatCollection: ItemList<ConditionalFormat>{
internal void ShiftCells(TXlsCellRange fromRange, int sourceTop, int sourceLeft, int rowShift, int colShift, ObjectLinkInfo linkInfo)
{
for (int i = 0; i<Count; i++)
{
this[i].ShiftFormulas(fromRange,  sourceTop,  sourceLeft,  rowShift, colShift, linkInfo);
}
}

internal void TranslateCells(TXlsCellRange fromRange, int sourceTop, int sourceLeft, int destTop, int destLeft, ObjectLinkInfo linkInfo)
{
for (int i = 0; i<Count; i++)
{
this[i].TranslateFormulas(fromRange,  sourceTop,  sourceLeft,  destTop, destLeft, linkInfo);
}
}

internal void UpdateAllReferences(ChangeNotice notice)
{
for (int i = 0; i<Count; i++)
{
this[i].UpdateReferences(notice);
}
}
/// <summary>
/// Rules are tried in list order and only the first matching rule changes fmt; the rules after it
/// are not evaluated.
/// </summary>
internal void ConditionallyModifyFormat(TFlxFormat fmt, ExcelFile xls, int sheet, int cell, int col)
{
for (int i = 0; i<Count; i++)
{
ConditionalFormat nf=this[i];
if (nf.Evaluate(xls, sheet,  cell,  col))
{
nf.ApplyFormat(fmt);
break;
}
}
}
}
}
