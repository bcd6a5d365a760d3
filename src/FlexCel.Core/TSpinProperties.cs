namespace FlexCel.Core
{
    /// <summary>
    /// Stores information for "Up/Down" properties
    /// </summary>
    public class TSpinProperties
    {
        private int FMin;
        private int FMax;
        private int FIncr;
        private int FPage;
        internal int current;
        /// <summary>
        /// 16 is the default pixel step. The parameterless constructor leaves Min, Max, Incr and
        /// Page at 0.
        /// </summary>
        private int FDx = 16;

        /// <summary>
        /// Creates a new spin properties object
        /// </summary>
        public TSpinProperties()
        {
        }

        /// <summary>
        ///  Creates a new spin properties object
        /// </summary>
        /// <param name="aMin">The Min value</param>
        /// <param name="aMax">The Max value</param>
        /// <param name="aIncr">The Increment value</param>
        /// <param name="aPage">The Page value</param>
        public TSpinProperties(int aMin, int aMax, int aIncr, int aPage):
            this(aMin, aMax, aIncr, aPage, 16)
        {
        }

        /// <summary>
        ///  Creates a new spin properties object
        /// </summary>
        /// <param name="aMin">The Min value</param>
        /// <param name="aMax">The Max value</param>
        /// <param name="aIncr">The Increment value</param>
        /// <param name="aPage">The Page value</param>
        /// <param name="aDx">The dx value</param>
        public TSpinProperties(int aMin, int aMax, int aIncr, int aPage, int aDx)
        {
            FMin = aMin;
            FMax = aMax;
            FIncr = aIncr;
            FPage = aPage;
            FDx = aDx;
        }

        /// <summary>
        /// Specifies the min value fo the spin
        /// </summary>
        public int Min
        {
            get { return FMin; }
            set { FMin = value; }
        }

        /// <summary>
        /// Specifies the max value fo the spin
        /// </summary>
        public int Max
        {
            get { return FMax; }
            set { FMax = value; }
        }
        
        /// <summary>
        /// Specifies the Increment value fo the spin
        /// </summary>
        public int Incr
        {
            get { return FIncr; }
            set { FIncr = value; }
        }

        /// <summary>
        /// Specifies the page value
        /// </summary>
        public int Page
        {
            get { return FPage; }
            set { FPage = value; }
        }

        /// <summary>
        /// Internal accessors for FDx, exposed as the pixel step and not as a public property.
        /// </summary>
        internal int GetPixelStep()
        {
            return FDx;
        }

        internal void SetPixelStep(int value)
        {
            FDx = value;
        }

		/// <summary>
		/// Equality operator.
		/// </summary>
		/// <param name="obj"></param>
		/// <returns></returns>
		public override bool Equals(object obj)
		{
			// Returns false for null or for any object that is not a TSpinProperties.
			TSpinProperties o = obj as TSpinProperties;
			if (o == null) return false;

			// The internal current field is not part of equality, so two spins that differ only in
			// current are equal.
			return o.Min == Min &&
			o.Max == Max &&
			o.Incr == Incr &&
			o.Page == Page && 
			o.GetPixelStep() == GetPixelStep();
		}

		/// <summary>
		/// GetHashCode
		/// </summary>
		/// <returns></returns>
		public override int GetHashCode()
		{
			// Hashes exactly the five values that Equals compares, so equal objects always hash
			// alike.
			return Support.HashCombiner.CombineHashes(new int[] { Min, Max, Incr, Page, GetPixelStep() });
        }

		/// <summary>
		/// Returns a copy of this object.
		/// </summary>
		/// <returns></returns>
		public TSpinProperties Clone()
		{
            // current is not passed to the constructor, so the copy starts with current at 0.
            return new TSpinProperties(FMin, FMax, FIncr, FPage, FDx);
        }
    }
}
