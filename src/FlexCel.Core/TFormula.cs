using System;

namespace FlexCel.Core
{
    /// <summary>
    /// Contains information about the span of a formula if it is a shared or array formula.
    /// </summary>
    public struct TFormulaSpan
    {
        /// <summary>
        /// Stored minus one, with the flag negated, so default(TFormulaSpan), which is what new
        /// TFormulaSpan() builds, is one cell that is its own top-left.
        /// </summary>
        private int FRowSpan;
        private int FColSpan;
        private bool FNotTopLeft;

        /// <summary>
        /// Creates a new TFormulaSpan structure.
        /// </summary>
        /// <param name="aRowSpan">Number of rows in the span. Minimum is 1.</param>
        /// <param name="aColSpan">Number of columns in the span. Minimum is 1.</param>
        /// <param name="aIsTopLeft">True if this formula is the one that needs to be saved when Saving a shared or array formula.</param>
        public TFormulaSpan(int aRowSpan, int aColSpan, bool aIsTopLeft)
        {
            // Sizes are not checked, so a span of 0 is stored as -1 and read back as 0.
            FRowSpan = aRowSpan - 1;
            FColSpan = aColSpan - 1;
            FNotTopLeft = !aIsTopLeft;
        }

        /// <summary>
        /// Number of rows in the formula span.
        /// </summary>
        public int RowSpan
        {
            get { return FRowSpan + 1; }
            set { FRowSpan = value - 1; }
        }

        /// <summary>
        /// Number of columns in the formula span.
        /// </summary>
        public int ColSpan
        {
            get { return FColSpan + 1; }
            set { FColSpan = value - 1; }
        }

        /// <summary>
        /// True if this formula is the one that needs to be saved when Saving a shared or array formula.
        /// </summary>
        public bool IsTopLeft
        {
            get { return FNotTopLeft == false; }
            set { FNotTopLeft = !value; }
        }

        /// <summary>
        /// True if RowSpan==1 and ColSpan==1.
        /// </summary>
        public bool IsOneCell
        {
            get
            {
                // Uses <= so a span set to 0 or less still counts as one cell.
                return this.RowSpan <= 1 && ColSpan <= 1;
            }
        }

		/// <summary>
		/// Compares formula spans.
		/// </summary>
		/// <param name="obj"></param>
		/// <returns></returns>
		public override bool Equals(object obj)
		{
			if (!(obj is TFormulaSpan)) return false;
			TFormulaSpan o = (TFormulaSpan)obj;
			// Compares the public values, so spans built from the same sizes and flag are equal.
			// Anything not a TFormulaSpan, null included, is unequal.
			return (this.RowSpan == o.RowSpan) && (this.ColSpan == o.ColSpan) && (this.IsTopLeft == o.IsTopLeft);
		}

		/// <summary>
		/// GetHashCode
		/// </summary>
		/// <returns></returns>
		public override int GetHashCode()
		{
			// Hashes the same three values that Equals compares, keeping equal spans hashing
			// alike.
			return Support.HashCombiner.CombineHashes(new int[] { RowSpan, ColSpan, IsTopLeft.GetHashCode() });
		}

        /// <summary>
        /// Equality operator
        /// </summary>
        /// <param name="o1"></param>
        /// <param name="o2"></param>
        /// <returns></returns>
        public static bool operator == (TFormulaSpan o1, TFormulaSpan o2)
        {
			// Goes through Equals(object), which boxes the operand.
			return o1.Equals(o2);
		}

        /// <summary>
        /// Inequality operator
        /// </summary>
        /// <param name="o1"></param>
        /// <param name="o2"></param>
        /// <returns></returns>
        public static bool operator != (TFormulaSpan o1, TFormulaSpan o2)
        {
			return !o1.Equals(o2);
		}
    }


    /// <summary>
    /// A class that stores a formula and its result.
    /// </summary>
    public class TFormula: ICloneable, IConvertible
    {
        /// <summary>
        /// FData and FSecondaryData are parsed forms of FFormulaText, and every change of text
        /// through Text drops them. Result is separate and never recomputed in this class.
        /// </summary>
        private Support.ParsedTokens FData;
        private Support.ParsedTokens FSecondaryData;
        private object FResult;
        private string FFormulaText;
        private TFormulaSpan FSpan;

        /// <summary>
        /// The text of the formula, without the equal sign.
        /// </summary>
		public string Text
		{
			get
			{
				return FFormulaText;
			}
			set
			{
                // Both parsed forms are cleared so they cannot describe different text from what
                // Text returns.
                FFormulaText = value;
                FData = null;
                FSecondaryData = null;
            }
		}

        /// <summary>
        /// The value of the formula.
        /// Note: if this is a formula imported from an Xls file, FlexCel will have the Result of the cell, but not the recalculated result.
        /// </summary>
		public object Result
		{
			get
			{
				return FResult;
			}
			set
			{
                // Leaves text and parsed data alone, so Result may differ from what the text would
                // compute.
                FResult = value;
			}
        }

        /// <summary>
        /// If the formula is shared or array, the span of it.
        /// </summary>
        public TFormulaSpan Span { get { return FSpan; } }

        /// <summary>
        /// Assigned without any check that it matches Text.
        /// </summary>
        internal Support.ParsedTokens Data
        {
            get { return FData; }
            set { FData = value; }
        }

        internal Support.ParsedTokens GetSecondaryData()
        {
            return FSecondaryData;
        }

        internal void SetSecondaryData(Support.ParsedTokens value)
        {
            FSecondaryData = value;
        }

        /// <summary>
        /// Constructs a new formula with an empty string and no result.
        /// </summary>
        public TFormula()
        {
            FData = null;
            FSecondaryData = null;
            FResult = null;
            // Text starts empty, not null. Only the Text setter or the internal constructor can
            // make it null, hence the null checks in Equals and GetHashCode.
            FFormulaText = string.Empty;
            // A default span is one cell that is its own top-left.
            FSpan = new TFormulaSpan();
        }

        /// <summary>
        /// Constructs a new formula with its text and no result.
        /// </summary>
        /// <param name="aText">Text of the formula. Must not include the = sign.</param>
        public TFormula(string aText) : this(aText, null) 
        {
        }

        /// <summary>
        /// Constructs a new formula with its text and result.
        /// </summary>
        /// <param name="aText">Text of the formula. Must not include the = sign.</param>
        /// <param name="aResult">The value or the formula (if it can be calculated).</param>
        public TFormula(string aText, object aResult)
        {
            // Goes through the setter, so both parsed forms start null.
            this.Text = aText;
            this.FResult = aResult;
            FSpan = new TFormulaSpan();
        }

        /// <summary>
        /// Constructs a new formula with its text and no result.
        /// </summary>
        /// <param name="aText">Text of the formula. Must not include the = sign.</param>
        /// <param name="aResult">The value or the formula (if it can be calculated).</param>
        /// <param name="aSpan">Span of the formula</param>
        public TFormula(string aText, object aResult, TFormulaSpan aSpan)
        {
            this.Text = aText;
            this.FResult = aResult;
            FSpan = aSpan;
        }

        /// <summary>
        /// With aEraseData and non-empty text the passed tokens are ignored. Otherwise the text is
        /// kept as given, even null or empty, and each token set is stored as returned by its Clone
        /// instead of the caller's instance.
        /// </summary>
        internal TFormula(string aText, object aResult, Support.ParsedTokens aData, Support.ParsedTokens aSecondaryData, bool aEraseData, TFormulaSpan aSpan)
        {
            this.FSpan = aSpan;
            if (aEraseData && aText != null && aText.Length > 0) 
            {
                this.Text = aText;
            }
            else
            {
                FFormulaText = aText;
                FData = aData == null? null: aData.Clone();
                FSecondaryData = aSecondaryData == null? null: aSecondaryData.Clone();
            }
            this.Result = aResult;
        }

        #region ICloneable Members
        /// <summary>
        /// Creates a new object that is a copy of the current instance.
        /// </summary>
        /// <returns>A new object that is a copy of this instance.</returns>
  		public object Clone()
        {
            // Passes false so parsed tokens travel with the copy without reparsing. Result is
            // shared as the same object reference, and the span, being a struct, is copied by
            // value.
            return new TFormula(Text, Result, FData, FSecondaryData, false, this.FSpan);
        }

		#endregion

		#region IConvertible Members

        /// <summary>
        /// Converts the value of the Result field to a ulong equivalent. If Result is null, returns 0.
        /// </summary>
        /// <param name="provider">An IFormatProvider interface implementation that supplies culture-specific formatting information.</param>
        /// <returns>A 64-bit unsigned integer equivalent to the value of the current instance or 0 if Result is null.</returns>
        /// <exception cref="System.FormatException">
        /// The Result of the current instance is not in a format recognized by ulong type or Result is null.</exception>
        /// <exception cref="System.InvalidCastException">
        /// This conversion is not supported.
        /// </exception>
		[CLSCompliant(false)]
		public ulong ToUInt64(IFormatProvider provider)
		{
			// Every To* method maps a null Result to a default value, such as 0, false,
			// DateTime.MinValue, an empty string or a space. Otherwise conversion and its
			// exceptions are left to Convert.
			if (Result == null) return 0;
			return Convert.ToUInt64(Result);
		}

		/// <summary>
        /// Converts the value of the Result field to a sbyte equivalent. If Result is null, returns 0.
		/// </summary>
        /// <param name="provider">An IFormatProvider interface implementation that supplies culture-specific formatting information.</param>
        /// <returns>A signed byte integer equivalent to the value of the current instance or 0 if Result is null.</returns>
        /// <exception cref="System.FormatException">
        /// The Result of the current instance is not in a format recognized by sbyte type or Result is null.</exception>
		/// <exception cref="System.InvalidCastException">
		/// This conversion is not supported.
		/// </exception>
		[CLSCompliant(false)]
		public sbyte ToSByte(IFormatProvider provider)
		{
			if (Result == null) return 0;
			return Convert.ToSByte(Result, provider);
		}

		/// <summary>
        /// Converts the value of the Result field to a double equivalent. If Result is null, returns 0.
		/// </summary>
        /// <param name="provider">An IFormatProvider interface implementation that supplies culture-specific formatting information.</param>
        /// <returns>A double equivalent to the value of the current instance or 0 if Result is null.</returns>
		/// <exception cref="System.InvalidCastException">
		/// This conversion is not supported.
		/// </exception>
		public double ToDouble(IFormatProvider provider)
		{
			if (Result == null) return 0;
			return Convert.ToDouble(Result);
		}

		/// <summary>
        /// Converts the value of the Result field to a DateTime equivalent. If Result is null, returns DateTime.MinValue.  
        /// If Result contains a date or a time with no date or year, the current date or year will be used.
		/// </summary>
        /// <param name="provider">An IFormatProvider interface implementation that supplies culture-specific formatting information.</param>
        /// <returns>A DateTime equivalent to the value of the current instance or DateTime.MinValue if Result is null.</returns>
        /// <exception cref="System.FormatException">Result is does not contain a valid string representation of a date and time.</exception>
        /// <exception cref="System.InvalidCastException">
        /// This conversion is not supported.
        /// </exception>
        public DateTime ToDateTime(IFormatProvider provider)
		{
			if (Result == null) return DateTime.MinValue;
            // The provider is passed on, so a string Result is read with the given culture.
            return Convert.ToDateTime(Result, provider);
		}

		/// <summary>
        /// Converts the value of the Result field to a float equivalent. If Result is null, returns 0.
		/// </summary>
        /// <param name="provider">An IFormatProvider interface implementation that supplies culture-specific formatting information.</param>
        /// <returns>A single precision floating point number equivalent to the value of the current instance or 0 if Result is null.</returns>
		/// <exception cref="System.InvalidCastException">
		/// This conversion is not supported.
		/// </exception>
		public float ToSingle(IFormatProvider provider)
		{
			if (Result == null) return 0;
			return Convert.ToSingle(Result);
		}

		/// <summary>
        /// Converts the value of the Result field to a Boolean equivalent. If Result is null, returns false.
		/// </summary>
        /// <param name="provider">An IFormatProvider interface implementation that supplies culture-specific formatting information.</param>
        /// <returns>A Boolean equivalent to the value of the current instance or false if Result is null.</returns>
        /// <exception cref="System.FormatException">
        /// The Result of the current instance is not in a format recognized by Boolean or result is null.</exception>
		/// <exception cref="System.InvalidCastException">
		/// This conversion is not supported.
		/// </exception>
		public bool ToBoolean(IFormatProvider provider)
		{
			if (Result == null) return false;
            return Convert.ToBoolean(Result, provider);
		}

		/// <summary>
        /// Converts the value of the Result field to a int equivalent. If Result is null, returns 0.
		/// </summary>
        /// <param name="provider">An IFormatProvider interface implementation that supplies culture-specific formatting information.</param>
        /// <returns>A 32-bit unsigned integer equivalent to the value of the current instance or 0 if  Result is null.</returns>
		/// <exception cref="System.InvalidCastException">
		/// This conversion is not supported.
		/// </exception>
		public int ToInt32(IFormatProvider provider)
		{
			if (Result == null) return 0;
			return Convert.ToInt32(Result);
		}

		/// <summary>
        /// Converts the value of the Result field to a ushort equivalent. If Result is null, returns 0.
		/// </summary>
        /// <param name="provider">An IFormatProvider interface implementation that supplies culture-specific formatting information.</param>
        /// <returns>A 16-bit unsigned integer equivalent to the value of the current instance or 0 if Result is null.</returns>
        /// <exception cref="System.FormatException">
        /// The Result of the current instance is not in a format recognized by ushort type or Result is null.</exception>
		/// <exception cref="System.InvalidCastException">
		/// This conversion is not supported.
		/// </exception>
		[CLSCompliant(false)]
		public ushort ToUInt16(IFormatProvider provider)
		{
			if (Result == null) return 0;
			return Convert.ToUInt16(Result);
		}

		/// <summary>
        /// Converts the value of the Result of this instance to a signed number equivalent. If Result is null, returns 0.
		/// </summary>
        /// <param name="provider">An IFormatProvider interface implementation that supplies culture-specific formatting information.</param>
        /// <returns>A 16-bit signed integer equivalent to the value of the current instance or 0 if Result is null.</returns>
        /// <exception cref="System.FormatException">
        /// The Result of this instance is not in a format recognized by short type or Result is null.</exception>
		/// <exception cref="System.InvalidCastException">
		/// This conversion is not supported.
		/// </exception>
		public short ToInt16(IFormatProvider provider)
		{
			if (Result == null) return 0;
            return Convert.ToInt16(Result, provider);
		}

		/// <summary>
        /// Converts the value of the Result of this instance to its equivalent string representation.  If Result is null the string is empty.
		/// </summary>
        /// <param name="provider">An IFormatProvider interface implementation that supplies culture-specific formatting information.</param>
        /// <returns>The string representation of the value of this instance.  If Result is null the string is empty.</returns>
		/// <exception cref="System.InvalidCastException">
		/// This conversion is not supported.
		/// </exception>
		public string ToString(IFormatProvider provider)
		{
			if (Result == null) return string.Empty;
			return Convert.ToString(Result);
		}

		/// <summary>
        /// Converts the value of the Result field of this instance to a byte equivalent. If Result is null, returns 0.
		/// </summary>
        /// <param name="provider">An IFormatProvider interface implementation that supplies culture-specific formatting information.</param>
        /// <returns>A byte equivalent to the value of the current instance or 0 if Result is null.</returns>
        /// <exception cref="System.FormatException">
        /// The Result of the current instance is not in a format recognized by byte type or Result is null.</exception>
		/// <exception cref="System.InvalidCastException">
		/// This conversion is not supported.
		/// </exception>
		public byte ToByte(IFormatProvider provider)
		{
			if (Result == null) return 0;
            return Convert.ToByte(Result, provider);
		}

		/// <summary>
        /// Converts the value of the Result field to a byte equivalent. If Result is null, returns 0.
		/// </summary>
        /// <param name="provider">An IFormatProvider interface implementation that supplies culture-specific formatting information.</param>
        /// <returns>A single unicode character equivalent to the value of the current instance or a space if Result is null.</returns>
        /// <exception cref="System.FormatException">
        /// The Result of the current instance is not in a format recognized by char type or Result is null.</exception>
		/// <exception cref="System.InvalidCastException">
		/// This conversion is not supported.
		/// </exception>
		public char ToChar(IFormatProvider provider)
		{
			// A null Result gives a space, not '\0'.
			if (Result == null) return ' ';
            return Convert.ToChar(Result, provider);
		}

		/// <summary>
        /// Converts the value of the Result field to a long equivalent. If Result is null, returns 0.
		/// </summary>
        /// <param name="provider">An IFormatProvider interface implementation that supplies culture-specific formatting information.</param>
        /// <returns>A 64-bit signed integer equivalent to the value of the current instance s 0 if Result is null.</returns>
        /// <exception cref="System.FormatException">
        /// The Result of the current instance is not in a format recognized by type long or Result is null.</exception>
		/// <exception cref="System.InvalidCastException">
		/// This conversion is not supported.
		/// </exception>
		public long ToInt64(IFormatProvider provider)
		{
			if (Result == null) return 0;
			return Convert.ToInt64(Result);
		}

		/// <summary>
        /// Returns the value of the Object field of the underlying object.
		/// </summary>
        /// <returns>Object</returns>
		public TypeCode GetTypeCode()
		{
            // Object because Result can hold any type, so conversions go through the To* methods.
            return TypeCode.Object;
		}

		/// <summary>
        /// Converts the value of the Result field to a decimal equivalent. If Result is null, returns 0.
		/// </summary>
        /// <param name="provider">An IFormatProvider interface implementation that supplies culture-specific formatting information.</param>
        /// <returns>A Decimal equivalent to the value of the current instance or 0 if Result is null.</returns>
		/// <exception cref="System.InvalidCastException">
		/// This conversion is not supported.
		/// </exception>
		public decimal ToDecimal(IFormatProvider provider)
		{
			if (Result == null) return 0;
            return Convert.ToDecimal(Result, provider);
		}

		/// <summary>
        /// Converts the value of the Result field to an Object type equivalent. If Result is null, returns null.
		/// </summary>
        ///<param name="conversionType">The target type to convert Result to</param>
        ///<param name="provider">An IFormatProvider interface implementation that supplies culture-specific formatting information.</param>
        /// <returns>An Object equivalent to the value of the current instance or null if Result is null.</returns>
		/// <exception cref="System.InvalidCastException">
		/// This conversion is not supported.
		/// </exception>
		public object ToType(Type conversionType, IFormatProvider provider)
		{
			if (Result == null) return null;
            // A Result that isn't IConvertible throws InvalidCastException at this cast.
            return ((IConvertible)Result).ToType(conversionType, provider);

		}

		/// <summary>
        /// Converts the value of the Result field to a uint equivalent. If Result is null, returns 0.
		/// </summary>
        /// <param name="provider">An IFormatProvider interface implementation that supplies culture-specific formatting information.</param>
        /// <returns>A 32-bit unsigned integer equivalent to the value of the current instance or 0 if Result is null.</returns>
        /// <exception cref="System.FormatException">
        /// The Result of the current instance is not in a format recognized by uint type or Result is null.</exception>
		/// <exception cref="System.InvalidCastException">
		/// This conversion is not supported.
		/// </exception>
		[CLSCompliant(false)]
		public uint ToUInt32(IFormatProvider provider)
		{
			if (Result == null) return 0;
			return Convert.ToUInt32(Result);
		}

		/// <summary>
        /// Converts the value of the Result of this instance to its equivalent string representation.  If Result is null the string is empty.
		/// </summary>
        /// <returns>The string representation of the value of this instance.  If Result is null the string is empty.</returns>
        public override string ToString()
        {
            // Shows Result, not the formula text, and empty for a null Result.
            if (Result == null) return string.Empty;
            return Convert.ToString(Result);
        }

		/// <summary>
		/// Formula Equality
		/// </summary>
		/// <param name="obj"></param>
		/// <returns></returns>
		public override bool Equals(object obj)
		{
            // Only span and text count. Result and parsed tokens are ignored, so the same text
            // with different results is equal.
            TFormula o = obj as TFormula;
            if (o == null) return false;
            // Uses the TFormulaSpan operator, which compares row span, column span and the
            // top-left flag.
            if (FSpan != o.FSpan) return false;

            if (Text == null) 
            {
                if (o.Text == null) return true;
                return false;
            }
			// Ordinal and case-sensitive, so "a1" and "A1" differ.
			return Text.Equals(o.Text);
		}

		/// <summary>
		/// GetHashCode
		/// </summary>
		/// <returns></returns>
		public override int GetHashCode()
		{
            // Hashes Text only, which agrees with Equals because equal formulas have equal text. A
            // null text hashes to 0.
            if (Text == null) return 0;
            return Text.GetHashCode();
		}
		#endregion
	}
}
