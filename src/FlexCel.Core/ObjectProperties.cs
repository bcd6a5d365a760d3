using System;

namespace FlexCel.Core
{
	/// <summary>
	/// Contains text properties for an object of the worksheet.
	/// </summary>
	public class TObjectTextProperties: ICloneable
	{
		/// <summary>
		/// Defaults to true through the parameterless constructor, so new text is locked unless the
		/// caller says otherwise.
		/// </summary>
		private bool FLockText;

		/// <summary>
		/// Specifies whether the object's text can be changed or not without unlocking it first.
		/// </summary>
		public bool LockText
		{
			get {return FLockText;}
			set {FLockText = value; }
		}

		private THFlxAlignment FHAlignment;

		/// <summary>
		/// Specifies the horizontal alignment of the text within the object.
		/// </summary>
		public THFlxAlignment HAlignment
		{
			get {return FHAlignment;}
			set {FHAlignment = value; }
		}

		private TVFlxAlignment FVAlignment;

		/// <summary>
		/// Specifies the vertical alignment of the text within the object.
		/// </summary>
		public TVFlxAlignment VAlignment
		{
			get {return FVAlignment;}
			set {FVAlignment = value; }
		}

		private TTextRotation FTextRotation;

		/// <summary>
		/// Specifies the text rotation inside the object.
		/// </summary>
		public TTextRotation TextRotation
		{
			get {return FTextRotation;}
			set {FTextRotation = value; }
		}

		/// <summary>
		/// Creates a new object text properties.
		/// </summary>
		public TObjectTextProperties():
			this(true, THFlxAlignment.left, TVFlxAlignment.top, TTextRotation.Normal)
		{
		}

		/// <summary>
		/// Creates a new object's text properties.
		/// </summary>
		/// <param name="aLockText"><see cref="LockText"/></param>
		/// <param name="aHAlignment"><see cref="HAlignment"/></param>
		/// <param name="aVAlignment"><see cref="VAlignment"/></param>
		/// <param name="aTextRotation"><see cref="TextRotation"/></param>
		public TObjectTextProperties(bool aLockText, THFlxAlignment aHAlignment, TVFlxAlignment aVAlignment, TTextRotation aTextRotation)
		{
			FLockText = aLockText;
			FHAlignment = aHAlignment;
			FVAlignment = aVAlignment;
			FTextRotation = aTextRotation;
		}

		/// <summary>
		/// Returns true if all the properties in the objects are equal. Note that null==null, and null!=(not null object).
		/// </summary>
		/// <param name="a1">First object to compare.</param>
		/// <param name="a2">Second object to compare.</param>
		/// <returns>Returns true if the objects are equal, false otherwise. Note that null==null, and null!=(not null object).</returns>
		public static bool EqualValues(TObjectTextProperties a1, TObjectTextProperties a2) 
		{
			// Two nulls are equal. A null and a non-null instance are never equal.
			if (a1 == null) return a2 == null;
			if (a2 == null) return false;

			// The non-short-circuit & evaluates all four comparisons, but the result matches &&.
			return a1.FLockText == a2.FLockText &
				a1.FHAlignment == a2.FHAlignment &
				a1.FVAlignment == a2.FVAlignment &
				a1.FTextRotation == a2.FTextRotation;
		}

		/// <summary>
		/// Returns a copy of this object.
		/// </summary>
		/// <returns>Returns a copy of this object.</returns>
		public object Clone()
		{
			// Shallow copy. Every field is copied by value or by reference as it stands.
			return this.MemberwiseClone(); 
		}
	}

	/// <summary>
	/// Base class for image properties.
	/// </summary>
    public abstract class TBaseImageProperties
    {
        /// <summary>
        /// When true, pictures inserted in this object will have a locked aspect ratio by default.
        /// </summary>
        public bool DefaultsToLockedAspectRatio
        {
            // Read-only to callers. Only constructors of derived classes set it, and the
            // parameterless TImageProperties constructor leaves it false.
            get { return FDefaultsToLockedAspectRatio; }
        }

        /// <summary>
        /// When true, pictures inserted in this object will have a locked aspect ratio by default.
        /// Only used when reading.
        /// </summary>
        protected bool FDefaultsToLockedAspectRatio;

        private string FFileName;

        /// <summary>
        /// Image filename.
        /// </summary>
        public string FileName
        {
            get { return FFileName; }
            set { FFileName = value; }
        }

        private TCropArea FCropArea;

        /// <summary>
        /// Crop section of image.
        /// </summary>
        public TCropArea CropArea
        {
            get { return FCropArea; }
            // The setter always stores its own copy, and null becomes an empty TCropArea. After
            // any assignment CropArea is never null, and later changes to the passed object do not
            // reach this one.
            set { FCropArea = (value == null)? new TCropArea() : (TCropArea)value.Clone(); }
        }

        /// <summary>
        /// Stores the given instance without copying, so the caller and this object share it. Null
        /// still becomes an empty TCropArea.
        /// </summary>
        internal void SetCropAreaNoCopy(TCropArea aValue)
        {
            FCropArea = aValue == null? new TCropArea(): aValue;
        }


        /// <summary>
        /// -1 means no transparent color.
        /// </summary>
        private long FTransparentColor = -1;

        /// <summary>
        /// Transparent color, or -1. Use Color.FromArgb to convert to .Net color.
        /// </summary>
        public long TransparentColor
        {
            get { return FTransparentColor; }
            set { FTransparentColor = value; }
        }

        /// <summary>
        /// 0x10000 is 65536.
        /// </summary>
        private int FContrast = 0x10000;

        /// <summary>
        /// Contrast value used while rendering the image. Default is 0x10000.
        /// </summary>
        public int Contrast
        {
            get { return FContrast; }
            set { FContrast = value; }
        }

        private int FBrightness = 0;

        /// <summary>
        /// Brightness value used while rendering the image. Default is 0.
        /// </summary>
        public int Brightness
        {
            get { return FBrightness; }
            set { FBrightness = value; }
        }
        
        /// <summary>
        /// Per the Gamma docs, 0x10000 (65536) stands for 1.
        /// </summary>
        private int FGamma = 0;

        /// <summary>
        /// Gamma value used while rendering the image. Default is 0.
        /// 0x10000 =1.
        /// </summary>
        public int Gamma
        {
            get { return FGamma; }
            set { FGamma = value; }
        }

        private bool FLock = true;

        /// <summary>
        /// Locks drawing into image if it is a shape.
        /// </summary>
        public bool Lock
        {
            get { return FLock; }
            set { FLock = value; }
        }

        private bool FPrint = true;

        /// <summary>
        /// Specifies whether the picture will be printed or not. Note that this doesn't keep Excel from inserting the
        /// picture when it prints, it simply is a flag to indicate the preferred status to Excel. FlexCel won't insert the
        /// picture when it is printing if this flag is false, but other programs may.
        /// </summary>
        public bool Print
        {
            get { return FPrint; }
            set { FPrint = value; }
        }

        private bool FPublished = false;

        /// <summary>
        /// Indicates that the object is part of a publish/subscribe(OLE) package. Not used by Excel 97.
        /// </summary>
        public bool Published
        {
            get { return FPublished; }
            set { FPublished = value; }
        }

        private bool FDisabled = false;

        /// <summary>
        /// Mentions that the object is disabled, has undo information but will not be sent to Excel on creation.
        /// </summary>
        public bool Disabled
        {
            get { return FDisabled; }
            set { FDisabled = value; }
        }

        private bool FDefaultSize = false;

        /// <summary>
        /// Window size of picture was default when saved, even if size property is false.
        /// </summary>
        public bool DefaultSize
        {
            get { return FDefaultSize; }
            set { FDefaultSize = value; }
        }

        private bool fLockMovement;

        /// <summary>
        /// Internal accessors only, with no public property. This value is set through the internal
        /// constructors.
        /// </summary>
        internal bool GetLockMovement() { return fLockMovement; }
        internal void SetLockMovement(bool value) { fLockMovement = value; }

        private bool fLockSize = false;

        internal bool GetLockSize() { return fLockSize; }
        internal void SetLockSize(bool value) { fLockSize = value; }

        private string FMacro;

        /// <summary>
        /// The macro to call when the object is activated.
        /// </summary>
        public string Macro
        {
            get { return FMacro; }
            set { FMacro = value; }
        }

        private bool FPreferRelativeSize = true;

        /// <summary>
        /// Prefers to use a relative position (DrawingMetro) to an absolute position (PixelToEMU). When saving XLSX files, the position
        /// is preserved in both "relative" and "absolute" position. This field indicates that the file should prefer the "relative" position.
        /// Setting or clearing this field can affect how the object is saved.
        /// </summary>
        public bool PreferRelativeSize
        {
            get { return FPreferRelativeSize; }
            set { FPreferRelativeSize = value; }
        }

        private bool FLockAspectRatio = true;

        /// <summary>
        /// Specifies whether aspect ratio is locked or not when images are inserted in the object. (Only used for Xlsx files).
        /// </summary>
        public bool LockAspectRatio
        {
            get { return FLockAspectRatio; }
            set { FLockAspectRatio = value; }
        }

        private bool FGrayscale;

        /// <summary>
        /// Specifies whether the image will be converted to grayscale when displayed.
        /// </summary>
        public bool Grayscale
        {
            get { return FGrayscale; }
            set { FGrayscale = value; }
        }

        private bool FBiLevel;

		/// <summary>
        /// Specifies whether the image will be converted to a black and white image when displayed.
        /// </summary>
        public bool BiLevel
        {
            get { return FBiLevel; }
            set { FBiLevel = value; }
        }

        internal TBlipFill BlipFill;


        /// <summary>
        /// Returns true if all the properties in the objects are equal. Note that null==null, and null!=(not null object).
        /// </summary>
        /// <param name="a1">First object to compare.</param>
        /// <param name="a2">Second object to compare.</param>
        /// <returns>Returns true if the objects are equal, false otherwise. Note that null==null, and null!=(not null object).</returns>
        public static bool EqualValues(TBaseImageProperties a1, TBaseImageProperties a2)
        {
            if (a1 == null) return a2 == null;
            if (a2 == null) return false;
            // Disabled, DefaultSize, lock movement, lock size, BlipFill and
            // DefaultsToLockedAspectRatio are not compared. Objects that differ only in those
            // compare equal. && stops at the first difference.
            return
                a1.FFileName == a2.FFileName &&
                TCropArea.EqualValues(a1.CropArea, a2.CropArea) &&
                                a1.FTransparentColor == a2.FTransparentColor &&
                                a1.FContrast == a2.FContrast &&
                                a1.FBrightness == a2.FBrightness &&
                                a1.FGamma == a2.FGamma &&
                                a1.FLock == a2.FLock &&
                                a1.FPrint == a2.FPrint &&
                                a1.FPublished == a2.FPublished &&
                                a1.FMacro == a2.FMacro &&
                                a1.FPreferRelativeSize == a2.FPreferRelativeSize &&
                                a1.FLockAspectRatio == a2.FLockAspectRatio &&
                        a1.FBiLevel == a2.FBiLevel &&
                a1.FGrayscale == a2.FGrayscale;
        }

        /// <summary>
        /// Returns a copy of this object.
        /// </summary>
        /// <returns>Returns a copy of this object.</returns>
        public virtual TBaseImageProperties Clone()
        {
            // MemberwiseClone shares every reference field with this object until it is replaced
            // below.
            TBaseImageProperties Result = (TBaseImageProperties)MemberwiseClone();
            // Assigning through the CropArea setter clones the crop area, so the copy gets its own
            // instance.
            Result.CropArea = FCropArea; //This is to clone the object.
            if (BlipFill != null) BlipFill = (TBlipFill)BlipFill.Clone();
            return Result;
        }
    }

	/// <summary>
	/// Contains image properties of a drawing.
	/// </summary>
    public class TImageProperties: TBaseImageProperties
    {
        private TClientAnchor FAnchor;

        /// <summary>
		/// Specifies the anchor of the image (and lets it evolve to move or resize when using Autofit).
		/// </summary>
		public TClientAnchor Anchor
		{
			get {return FAnchor; }
			// value.Clone() is called unconditionally, so null is not accepted. The stored anchor
			// is a private copy of the one passed in.
			set {FAnchor = (TClientAnchor)value.Clone();}
		}

        private string FShapeName;

        /// <summary>
        /// Shape name (used only for shapes)
        /// </summary>
        public string ShapeName
        {
            get { return FShapeName; }
            set { FShapeName = value; }
        }

        private string FAltText;

        /// <summary>
        /// Alt text to use when an object is saved in a picture format.
        /// </summary>
        public string AltText
        {
            get { return FAltText; }
            set { FAltText = value; }
        }


        internal TShapeProperties ShapeProperties;

        /// <summary>
        /// Creates a new object with default values.
        /// </summary>
		public TImageProperties()
        {
            // Goes through the setter, so CropArea starts as an empty TCropArea rather than null.
            // This constructor does not set FDefaultsToLockedAspectRatio, so it stays false here.
            CropArea = null;
        }

        /// <summary>
        /// Creates a new object with no shape name and standard size.
        /// </summary>
        /// <param name="aAnchor">Position of the top left corner of the picture.</param>
        /// <param name="aFileName">Image filename.</param>
        public TImageProperties(TClientAnchor aAnchor, string aFileName)
        {
            // aAnchor must not be null because it is cloned without a check. Later changes to the
            // caller's anchor do not affect this object.
            FAnchor = (TClientAnchor)aAnchor.Clone();
            this.FileName = aFileName;
            this.CropArea = null;
            FDefaultsToLockedAspectRatio = true;
        }

        /// <summary>
        /// Creates a new object with standard size.
        /// </summary>
        /// <param name="aAnchor">Position of the top left corner of the picture.</param>
        /// <param name="aFileName">Image filename.</param>
        /// <param name="aShapeName">Shape Name.</param>
        public TImageProperties(TClientAnchor aAnchor, string aFileName, string aShapeName)
        {
            this.FAnchor = (TClientAnchor)aAnchor.Clone();
            this.FileName = aFileName;
            this.FShapeName = aShapeName;
            this.CropArea = null;
            FDefaultsToLockedAspectRatio = true;
        }

		/// <summary>
		/// Creates a new object.
		/// </summary>
		/// <param name="aAnchor">Position of the top left corner of the picture.</param>
		/// <param name="aFileName">Image filename.</param>
        /// <param name="aShapeName">Shape Name.</param>
		/// <param name="aCropArea">Crop section of image.</param>
		public TImageProperties(TClientAnchor aAnchor, string aFileName, string aShapeName, TCropArea aCropArea)
		{
			this.FAnchor = (TClientAnchor)aAnchor.Clone();
			this.FileName = aFileName;
		    this.FShapeName = aShapeName;
			this.CropArea = aCropArea;
            FDefaultsToLockedAspectRatio = true;
		}

		/// <summary>
		/// Used internally with every stored field. When DontClone is true, the anchor and crop
		/// area are kept as given and shared with the caller, so the caller must not change them
		/// afterwards. Otherwise both are copied.
		/// </summary>
		internal TImageProperties(TClientAnchor aAnchor, 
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
            bool aPreferRelativeSize,
            bool aLockAspectRatio,
            bool aBiLevel,
            bool aGrayscale,
            bool DontClone)
		{
            // Set first, independent of the DontClone branch.
            FDefaultsToLockedAspectRatio = true;
            if (DontClone)
            {
                // With DontClone, aAnchor may be null because no Clone call is made on it.
                this.FAnchor = aAnchor;
                this.SetCropAreaNoCopy(aCropArea);
            }
            else
            {
                this.FAnchor = (TClientAnchor)aAnchor.Clone();
                this.CropArea = aCropArea;
            }
            this.FileName = aFileName;
            this.FShapeName = aShapeName;
            this.TransparentColor = aTransparentColor;
            this.Brightness = aBrightness;
            this.Contrast = aContrast;
            this.Gamma = aGamma;
            this.Lock = aLock;
            this.Print = aPrint;
            this.Published = aPublished;
            this.Disabled = aDisabled;
            this.DefaultSize = aDefaultSize;
            SetLockMovement(aLockMovement);
            SetLockSize(aLockSize);
            this.FAltText = aAltText;
            this.Macro = aMacro;
            this.PreferRelativeSize = aPreferRelativeSize;
            this.LockAspectRatio = aLockAspectRatio;
            this.BiLevel = aBiLevel;
            this.Grayscale = aGrayscale;
        }

    
        #region ICloneable Members

        /// <summary>
        /// Returns a deep copy of this object.
        /// </summary>
        /// <returns>A deep copy of this object.</returns>
        public virtual TImageProperties Inc()
        {
            // Clone deep-copies the anchor, so the shifts below leave this object unchanged.
            // Example: Row1 5, Col1 2 become Row1 6, Col1 2 → 3, and Row2 and Col2 move by one the
            // same way. Anchor must not be null.
            TImageProperties Result = (TImageProperties)(object)Clone();
            Result.Anchor.Row1 += 1;
            Result.Anchor.Col1 += 1;
            Result.Anchor.Row2 += 1;
            Result.Anchor.Col2 += 1;
            return Result;
        }
        /// <summary>
        /// Modifies the object (never makes a copy).
        /// </summary>
        /// <returns>The modified object.</returns>
        public virtual TImageProperties IncNoCopy()
        {
            // Changes this object's anchor in place. If the object was built with DontClone, that
            // anchor is the caller's instance, so the caller sees the shift too.
            this.Anchor.Row1 += 1;
            this.Anchor.Col1 += 1;
            this.Anchor.Row2 += 1;
            this.Anchor.Col2 += 1;
            return this;
        }

        /// <summary>
        /// Returns a deep copy of this object.
        /// </summary>
        /// <returns>A deep copy of this object.</returns>
        public virtual TImageProperties Dec()
        {
            // Like Inc, but every coordinate goes down by one on a copy. Example: Row1 6 becomes
            // 5. Nothing here keeps coordinates from reaching 0 or below.
            TImageProperties Result = (TImageProperties)(object)Clone();
            Result.Anchor.Row1 -= 1;
            Result.Anchor.Col1 -= 1;
            Result.Anchor.Row2 -= 1;
            Result.Anchor.Col2 -= 1;
            return Result;
        }
        /// <summary>
        /// Modifies the object (never makes a copy).
        /// </summary>
        /// <returns>The modified object.</returns>
        public virtual TImageProperties DecNoCopy()
        {
            // Changes the anchor in place with no lower bound checked. Applying IncNoCopy and then
            // DecNoCopy gives back the starting coordinates.
            this.Anchor.Row1 -= 1;
            this.Anchor.Col1 -= 1;
            this.Anchor.Row2 -= 1;
            this.Anchor.Col2 -= 1;
            return this;
        }

		/// <summary>
		/// Returns a copy of this object.
		/// </summary>
		/// <returns>Returns a copy of this object.</returns>
		public override TBaseImageProperties Clone()
		{
            // base.Clone has already copied CropArea. The anchor is still shared at this point, so
            // it is replaced with its own copy when there is one.
            TImageProperties Result = (TImageProperties)(object)base.Clone();
            if (this.FAnchor != null) Result.FAnchor = (TClientAnchor)this.FAnchor.Clone();
            // ShapeProperties is cloned so the copy and this object do not share it.
            if (this.ShapeProperties != null) Result.ShapeProperties = this.ShapeProperties.Clone();
            return Result;
		}

		#endregion

		/// <summary>
		/// Returns true if all the properties in the objects are equal. Note that null==null, and null!=(not null object).
		/// </summary>
		/// <param name="a1">First object to compare.</param>
		/// <param name="a2">Second object to compare.</param>
		/// <returns>Returns true if the objects are equal, false otherwise. Note that null==null, and null!=(not null object).</returns>
		public static bool EqualValues(TImageProperties a1, TImageProperties a2) 
		{
			if (a1 == null) return a2 == null;
			if (a2 == null) return false;

			// Adds the anchor, shape name and alt text to the base comparison. ShapeProperties is
			// not compared.
			return TBaseImageProperties.EqualValues(a1, a2) &&
				TClientAnchor.EqualValues(a1.FAnchor, a2.FAnchor) &&
				a1.FShapeName == a2.FShapeName &&
                a1.FAltText == a2.FAltText;
		}
	}

    /// <summary>
    /// Contains image properties of a drawing.
    /// </summary>
    public class THeaderOrFooterImageProperties : TBaseImageProperties
    {
        private THeaderOrFooterAnchor FAnchor;

        /// <summary>
        /// Specifies the anchor of the image.
        /// </summary>
        public THeaderOrFooterAnchor Anchor
        {
            get { return FAnchor; }
            // Like TImageProperties.Anchor, null is not accepted and the anchor is stored as a
            // copy.
            set { FAnchor = (THeaderOrFooterAnchor)value.Clone(); }
        }

        /// <summary>
        /// Creates a new object with no shape name and standard size.
        /// </summary>
        public THeaderOrFooterImageProperties()
        {
            // The setter turns null into an empty TCropArea, so CropArea is never null here.
            CropArea = null;
            FDefaultsToLockedAspectRatio = true;
        }

        /// <summary>
        /// Creates a new object.
        /// </summary>
        /// <param name="aAnchor">Position of the top left corner of the picture.</param>
        /// <param name="aFileName">Image filename.</param>
        /// <param name="aCropArea">Crop section of image.</param>
        public THeaderOrFooterImageProperties(THeaderOrFooterAnchor aAnchor, string aFileName, TCropArea aCropArea)
        {
            // aAnchor must not be null.
            FAnchor = (THeaderOrFooterAnchor)aAnchor.Clone();
            this.FileName = aFileName;
            this.CropArea = aCropArea;
            FDefaultsToLockedAspectRatio = true;
        }

        /// <summary>
        /// With DontClone, the anchor and crop area are shared with the caller rather than copied.
        /// </summary>
        internal THeaderOrFooterImageProperties(THeaderOrFooterAnchor aAnchor,
            string aFileName,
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
            string aMacro,
            bool aPreferRelativeSize,
            bool aLockAspectRatio,
            bool aBiLevel,
            bool aGrayscale,
            bool DontClone)
        {
            FDefaultsToLockedAspectRatio = true;
            if (DontClone)
            {
                this.FAnchor = aAnchor;
                this.SetCropAreaNoCopy(aCropArea);
            }
            else
            {
                this.FAnchor = (THeaderOrFooterAnchor)aAnchor.Clone();
                this.CropArea = aCropArea;
            }
            this.FileName = aFileName;
            this.TransparentColor = aTransparentColor;
            this.Brightness = aBrightness;
            this.Contrast = aContrast;
            this.Gamma = aGamma;
            this.Lock = aLock;
            this.Print = aPrint;
            this.Published = aPublished;
            this.Disabled = aDisabled;
            this.DefaultSize = aDefaultSize;
            SetLockMovement(aLockMovement);
            SetLockSize(aLockSize);
            this.Macro = aMacro;
            this.PreferRelativeSize = aPreferRelativeSize;
            this.LockAspectRatio = aLockAspectRatio;
            this.BiLevel = aBiLevel;
            this.Grayscale = aGrayscale;
        }

        /// <summary>
        /// Returns a copy of this object.
        /// </summary>
        /// <returns>Returns a copy of this object.</returns>
        public override TBaseImageProperties Clone()
        {
            THeaderOrFooterImageProperties Result = (THeaderOrFooterImageProperties)(object)base.Clone();
            // A null anchor stays null in the copy instead of throwing.
            Result.FAnchor = this.FAnchor == null ? null : (THeaderOrFooterAnchor)this.FAnchor.Clone();
            // Assigning through the setter gives the copy its own crop area instance. This only
            // happens when an anchor exists.
            if (this.FAnchor != null) Result.CropArea = CropArea; //dupplicates crop area
            return Result;
        }

        /// <summary>
        /// Returns true if all the properties in the objects are equal. Note that null==null, and null!=(not null object).
        /// </summary>
        /// <param name="a1">First object to compare.</param>
        /// <param name="a2">Second object to compare.</param>
        /// <returns>Returns true if the objects are equal, false otherwise. Note that null==null, and null!=(not null object).</returns>
        public static bool EqualValues(THeaderOrFooterImageProperties a1, THeaderOrFooterImageProperties a2)
        {
            if (a1 == null) return a2 == null;
            if (a2 == null) return false;

            // Anchor equality is delegated to THeaderOrFooterAnchor.EqualValues, which receives
            // null anchors as they are.
            return TBaseImageProperties.EqualValues(a1, a2) &&
                THeaderOrFooterAnchor.EqualValues(a1.FAnchor, a2.FAnchor);
        }
    }
}
