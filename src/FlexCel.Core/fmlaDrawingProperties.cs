using System;
using System.Collections.Generic;
using System.Drawing;
using Support;

namespace FlexCel.Core
{
	#region TObjectProperties

	/// <summary>
	/// Contains the properties of an object (Shape).
	/// </summary>
	public class TObjectProperties: TImageProperties
	{
        protected internal TObjectTextProperties FTextProperties;
        protected internal bool FAutoSize;
        protected internal bool FHidden;
        internal TShapeFill shapeFill;
        internal TShapeLine shapeBorder;
        protected internal TRichString FText;
        internal TDrawingRichString drawingText;
        internal TDrawingHyperlink hyperlink;
        internal TDrawingHyperlink hoverHyperlink;
        internal TEffectProperties effectProperties;
        internal TShapeEffects shapeEffects;
        internal DrawingKey drawingKey;
        internal string name;
        protected internal TCheckboxState FCheckboxState;
        protected internal string FLinkedFmla;
        protected internal bool FIs3D;
        internal object tag;
        internal ListBoxData listBox;
        internal TSpinProperties spinProperties;
        internal List<TObjectProperties> children;
        internal TDrawingPoint defaultPosition;
        internal Size defaultExtent;
        /// <summary>
        /// When set, these take precedence over the default position and extent in GetPosition and
        /// GetExtent.
        /// </summary>
        internal TDrawingPoint? overridePosition;
        internal Size? overrideExtent;

		/// <summary>
		/// Creates a new set of object properties, using standard sizes.
		/// </summary>
		public TObjectProperties():
			base()
		{
            // Each public constructor clears both aspect-ratio flags and always creates the
            // children list, so children is non-null after construction.
            FDefaultsToLockedAspectRatio = false;
			this.LockAspectRatio = false;
			FTextProperties = new TObjectTextProperties();
            children = new List<TObjectProperties>();
			this.FAutoSize = false;
			shapeFill = null;
		}

		/// <summary>
		/// Creates a new set of object properties, using standard sizes.
		/// </summary>
        public TObjectProperties(TClientAnchor aAnchor):
			base(aAnchor, null)
		{
            FDefaultsToLockedAspectRatio = false;
            this.LockAspectRatio = false;
            FTextProperties = new TObjectTextProperties();
            children = new List<TObjectProperties>();
			this.FAutoSize = false;
			shapeFill = null;
		}

		/// <summary>
		/// Creates a new set of object properties, using standard sizes.
		/// </summary>
        public TObjectProperties(TClientAnchor aAnchor, string aShapeName):
			base(aAnchor, null, aShapeName)
		{
            FDefaultsToLockedAspectRatio = false;
            this.LockAspectRatio = false;
            FTextProperties = new TObjectTextProperties();
            children = new List<TObjectProperties>();
			this.FAutoSize = false;
			shapeFill = null;
		}

		/// <summary>
		/// Creates a new Object.
		/// </summary>
		/// <param name="aAnchor"><see cref="Anchor"/></param>
		/// <param name="aShapeName"><see cref="ShapeName"/></param>
		/// <param name="aTextProperties"><see cref="TextProperties"/></param>
		/// <param name="aLock"><see cref="Lock"/></param>
		/// <param name="aAutoSize"><see cref="AutoSize"/></param>
        public TObjectProperties(TClientAnchor aAnchor, string aShapeName, TObjectTextProperties aTextProperties, bool aLock, bool aAutoSize) :
			base(aAnchor, null, aShapeName)
		{
            FDefaultsToLockedAspectRatio = false;
            this.LockAspectRatio = false;
			this.Lock = aLock;
			if (aTextProperties != null)
			{
				// The caller's text properties are cloned so later edits to them do not reach this
				// object.
				FTextProperties = (TObjectTextProperties)aTextProperties.Clone();
			}
			else
			{
				FTextProperties = new TObjectTextProperties();
			}
            children = new List<TObjectProperties>();
			this.FAutoSize = aAutoSize;
			shapeFill = null;
		}

        internal TObjectProperties(TClientAnchor aAnchor,
            string aFileName,
            string aShapeName,
            TCropArea aCropArea,
            long aTransparentColor,
            int aBrightness,
            int aContrast,
            int aGamma,
            bool aLock,
            bool aPrint,
            bool aPublished,
            bool aDisabled,
            bool aDefaultSize,
            bool aLockMovement,
            bool aLockSize,
            string aAltText,
            string aMacro,
            bool aLockAspectRatio,

            TObjectTextProperties aTextProperties,
            bool aAutoSize,
            TShapeFill aFill,
            TShapeLine aBorder,
            bool aHidden,
            bool aIs3D,
            bool DontClone)
            : base(aAnchor, aFileName, aShapeName, aCropArea, aTransparentColor, aBrightness, aContrast, aGamma,
                    aLock, aPrint, aPublished, aDisabled, aDefaultSize, aLockMovement, aLockSize,
                    aAltText, aMacro, false, aLockAspectRatio, false, false,
                   DontClone)
		{
            FDefaultsToLockedAspectRatio = false;

			// Unlike the public constructor, this one stores the given text properties without
			// cloning them.
			if (aTextProperties == null) 
				this.FTextProperties = new TObjectTextProperties();
			else
				this.FTextProperties = aTextProperties;
            children = new List<TObjectProperties>();
			this.FAutoSize = aAutoSize;
			this.FHidden = aHidden;
			this.shapeFill = aFill;
			this.shapeBorder = aBorder;
            this.FIs3D = aIs3D;
        }

		/// <summary>
		/// Returns true if all the properties in the objects are equal. Note that null==null, and null!=(not null object).
		/// </summary>
		/// <param name="a1">First object to compare.</param>
		/// <param name="a2">Second object to compare.</param>
		/// <returns>Returns true if the objects are equal, false otherwise. Note that null==null, and null!=(not null object).</returns>
		public static bool EqualValues(TObjectProperties a1, TObjectProperties a2) 
		{
			// Two nulls are equal; null and non-null are not.
			if (a1 == null) return a2 == null;
			if (a2 == null) return false;

			// Only the fields listed here take part. Text, list box, spin, checkbox, linked
			// formula, children, tag and position data are left out, so objects differing only
			// there compare equal.
			return TImageProperties.EqualValues(a1, a2) &&
				TObjectTextProperties.EqualValues(a1.FTextProperties, a2.FTextProperties) &&
                a1.FAutoSize == a2.FAutoSize &&
                object.Equals(a1.shapeFill, a2.shapeFill) &&
                object.Equals(a1.shapeBorder, a2.shapeBorder) &&
                object.Equals(a1.shapeEffects, a2.shapeEffects) &&
                object.Equals(a1.effectProperties, a2.effectProperties) &&
                object.Equals(a1.hyperlink, a2.hyperlink) &&
                object.Equals(a1.hoverHyperlink, a2.hoverHyperlink) &&
                object.Equals(a1.drawingText, a2.drawingText) &&
                object.Equals(a1.drawingKey, a2.drawingKey) &&
                object.Equals(a1.name, a2.name) &&
                a1.FHidden == a2.FHidden &&
                a1.FIs3D == a2.FIs3D;
		}

		/// <summary>
		/// Returns a copy of this object.
		/// </summary>
		/// <returns>Returns a copy of this object.</returns>
		public override TBaseImageProperties Clone()
		{
            // The base clone is followed by replacing each non-null reference field with its own
            // copy.
            TObjectProperties Result = (TObjectProperties)(object)base.Clone();
			if (FTextProperties != null) Result.FTextProperties = (TObjectTextProperties)FTextProperties.Clone();
			if (shapeFill != null) Result.shapeFill = shapeFill.Clone();
			if (shapeBorder != null) Result.shapeBorder = shapeBorder.Clone();
            if (FText != null) Result.FText = (TRichString)FText.Clone();
            if (drawingText != null) Result.drawingText = drawingText;
            if (hyperlink != null) Result.hyperlink = hyperlink.Clone();
            if (hoverHyperlink != null) Result.hoverHyperlink = hoverHyperlink.Clone();
            if (effectProperties != null) Result.effectProperties = effectProperties.Clone();
            if (shapeEffects != null) Result.shapeEffects = shapeEffects.Clone();
            if (drawingKey != null) Result.drawingKey = drawingKey.Clone();
            if (listBox != null) Result.listBox = listBox.Clone();
            if (spinProperties != null) Result.spinProperties = spinProperties.Clone();
            // Children are cloned recursively, so the whole tree below this object is copied.
            if (children != null)
            {
                Result.children = new List<TObjectProperties>();
                foreach (TObjectProperties o in children)
                {
                    Result.children.Add((TObjectProperties)o.Clone());
                }
            }

			return Result;
		}

        /// <summary>
        /// Specifies Fill format for the object.
        /// </summary>
        public TShapeFill ShapeFill
        {
            get { return shapeFill; }
            set { shapeFill = value; }
        }

        /// <summary>
        /// Specifies Line format for the object.
        /// </summary>
        public TShapeLine ShapeBorder
        {
            get { return shapeBorder; }
            set { shapeBorder = value; }
        }

        internal TDrawingPoint GetPosition()
        {
            // An override position wins over the default one; the same rule applies to the extent
            // below.
            if (overridePosition.HasValue) return overridePosition.Value;
            return defaultPosition;
        }

        internal Size GetExtent()
        {
            if (overrideExtent.HasValue) return overrideExtent.Value;
            return defaultExtent;
        }
    }

	#endregion

	#region TCommentProperties

    /// <summary>
    /// Contains the properties of a note (Comment) object (shape).
    /// </summary>
    public class TCommentProperties : TObjectProperties
    {
        /// <summary>
        /// Default fill color for comments
        /// </summary>
        public const int DefaultFillColorRGB = -31;

        /// <summary>
        /// Default fill color for comments
        /// </summary>
        public const TSystemColor DefaultFillColorSystem = TSystemColor.InfoBk;

        /// <summary>
        /// Default line color for comments
        /// </summary>
        public const TSystemColor DefaultLineColorSystem = TSystemColor.None;

        /// <summary>
        /// Initializes a new instance of the TCommentProperties class
        /// </summary>
        public TCommentProperties() :
            base()
        {
            // These run after the base constructor, so a comment starts hidden and bordered, with
            // no locked aspect ratio and no relative size, whatever the base set.
            this.shapeBorder = new TShapeLine(true, null);
            this.FHidden = true;
            this.LockAspectRatio = false;
            this.PreferRelativeSize = false;
        }

        /// <summary>
        /// Initializes a new instance of the TCommentProperties class
        /// </summary>
        public TCommentProperties(TClientAnchor aAnchor) :
            base(aAnchor)
        {
            this.shapeBorder = new TShapeLine(true, null);
            this.FHidden = true;
            this.LockAspectRatio = false;
            this.PreferRelativeSize = false;
        }

        /// <summary>
        /// Initializes a new instance of the TCommentProperties class
        /// </summary>
        public TCommentProperties(TClientAnchor aAnchor, string aShapeName) :
            base(aAnchor, aShapeName)
        {
            this.shapeBorder = new TShapeLine(true, null);
            this.FHidden = true;
            this.LockAspectRatio = false;
            this.PreferRelativeSize = false;
        }

        /// <summary>
        /// Initializes a new instance of the TCommentProperties class
        /// </summary>
        public TCommentProperties(TClientAnchor aAnchor, string aShapeName, TObjectTextProperties aTextProperties, bool aLock, bool aAutoSize) :
            base(aAnchor, aShapeName, aTextProperties, aLock, aAutoSize)
        {
            this.shapeBorder = new TShapeLine(true, null);
            this.FHidden = true;
            this.LockAspectRatio = false;
            this.PreferRelativeSize = false;
        }

        internal TCommentProperties(TClientAnchor aAnchor,
            string aFileName,
            string aShapeName,
            TCropArea aCropArea,
            long aTransparentColor,
            int aBrightness,
            int aContrast,
            int aGamma,
            bool aLock,
            bool aPrint,
            bool aPublished,
            bool aDisabled,
            bool aDefaultSize,
            bool aLockMovement,
            bool aLockSize,
            string aAltText,
            string aMacro,
            bool aLockAspectRatio,
            TObjectTextProperties aTextProperties,
            bool aAutoSize,
            TShapeFill aFill,
            TShapeLine aBorder,
            bool aHidden,
            bool aIs3D,
            bool DontClone)
            : base(aAnchor, aFileName, aShapeName, aCropArea, aTransparentColor, aBrightness, aContrast, aGamma,
                    aLock, aPrint, aPublished, aDisabled, aDefaultSize, aLockMovement, aLockSize, aAltText,
                    aMacro, aLockAspectRatio, aTextProperties, aAutoSize, aFill, aBorder, aHidden, aIs3D, DontClone)
        {
        }

        /// <summary>
        /// Creates a new CommentProperties object, with the default values for a comment.
        /// </summary>
        /// <param name="row">Row where the comment should be inserted. This is a 0 based index.</param>
        /// <param name="col">Col where the comment should be inserted. This is a 0 based index.</param>
        /// <param name="Workbook">ExcelFile used to find colum widths and default row heights.</param>
        public static TCommentProperties CreateStandard(int row, int col, ExcelFile Workbook)
        {
            TXlsCellRange r;

            // Merged bounds are looked up only when ActiveSheet is above 0. Otherwise the cell is
            // treated as unmerged.
            if (Workbook.ActiveSheet > 0)
            {
                r = Workbook.CellMergedBounds(row, col);
            }
            else
            {
                r = new TXlsCellRange(row, col, row, col);
            }

            return new TCommentProperties(
                new TClientAnchor(TFlxAnchorType.DontMoveAndDontResize,
                row - 1, 8, col + r.Right - r.Left + 1, 14, 75, 130, Workbook),
                string.Empty, //file name
                null, //shape name
                new TCropArea(), //crop area
                -1, //transparent color
                0, //brightness
                65536, //contrast
                0, //gamma
                true, //lock
                true, //print
                false, //published
                false, //disabled
                false, //defaultsize
                false, //lock movement
                true, //lock size
                null, //Alt text
                null, //macro
                false, //lock aspect ratio
                null, //text properties
                false, //AutoSize
                new TShapeFill(true, null),
                new TShapeLine(true, null),
                true, false, true //not used when writing.
                ); 
        }

        /// <summary>
        /// Returns a copy of this object.
        /// </summary>
        /// <returns>Returns a copy of this object.</returns>
        public override TBaseImageProperties Clone()
        {
            return base.Clone();
        }

        /// <summary>
        /// Specifies properties for the text inside the object.
        /// </summary>
        public TObjectTextProperties TextProperties
        {
            get { return FTextProperties; }
            // Setting null stores a fresh default, so this property never returns null once set.
            set { FTextProperties = value == null ? new TObjectTextProperties() : value; }
        }

        /// <summary>
        /// Specifies whether the object will change size automatically when text is added or removed.
        /// </summary>
        public bool AutoSize
        {
            get { return FAutoSize; }
            set { FAutoSize = value; }
        }

        /// <summary>
        /// Specifies whether the object is visible or not in Excel.
        /// </summary>
        public bool Hidden
        {
            get { return FHidden; }
            set { FHidden = value; }
        }
    }
	#endregion
}
