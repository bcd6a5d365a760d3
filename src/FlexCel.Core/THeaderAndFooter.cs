using FlexCel.Core;

namespace FlexCel.Core
{
	/// <summary>
	/// Stores the contents for a header or footer.
	/// </summary>
	public struct THeaderAndFooter
	{
		private string fEvenHeader;
		private string fEvenFooter;
		private string fFirstHeader;
		private string fFirstFooter;
		private string fDefaultHeader;
		private string fDefaultFooter;
	
		private bool fDiffEvenPages;
		private bool fDiffFirstPage;

		/// <summary>
		/// If true, the header and footer will scale when the page scales. Not supported in XLS.
		/// </summary>
		private bool fScaleWithDoc;

		/// <summary>
		/// If true, the header and footer margins should be aligned with the page margins. Not supported in XLS.
		/// </summary>
		private bool fAlignMargins;


		#region Private
		/// <summary>
		/// Null reads back as an empty string. This lets equality treat null and "" alike, and it
		/// keeps GetHashCode from calling a method on null. A default-constructed value therefore
		/// reports empty texts everywhere.
		/// </summary>
		private static string CellStr(string a)
		{
			if (a == null) return string.Empty;
			return a;
		}
		#endregion

		#region ExcelFile Interface
		/// <summary>
		/// Sets all header values to the same string.
		/// </summary>
		/// <param name="value">Value for all headers (DefaultHeader, FirstHeader and EvenHeader) in the workbook.</param>
		/// <remarks>
		/// After this sumbol, DiffFirstPage and DiffEvenPages will be set to false.
		/// </remarks>
		public void SetAllHeaders(string value)
		{
			fFirstHeader = value;
			fEvenHeader = value;
			fDefaultHeader = value;
			// The flags are cleared because all three header slots now hold the same text.
			fDiffEvenPages = false;
			fDiffFirstPage = false;
		}

		/// <summary>
		/// Sets all footer values to the same string.
		/// </summary>
		/// <param name="value">Value for all headers (DefaultFooter, FirstFooter and EvenFooter) in the workbook.</param>
		/// <remarks>
		/// After this sumbol, DiffFirstPage and DiffEvenPages will be set to false.
		/// </remarks>
		public void SetAllFooters(string value)
		{
			fFirstFooter = value;
			fEvenFooter = value;
			fDefaultFooter = value;		
			// Clearing both flags also changes which header text is used. A header set earlier
			// with DiffFirstPage or DiffEvenPages stops applying after this call.
			fDiffEvenPages = false;
			fDiffFirstPage = false;
		}

		#endregion

		#region Public
		/// <summary>
		/// Default header for all pages. You must use GetRangeString or similar to obtain a string that can be sent to Excel.
		/// See TFlxHFImage for using images inside headers.
		/// </summary>
		public string DefaultHeader
		{
			get {return CellStr(fDefaultHeader);}
			set {fDefaultHeader = value;}
		}

		/// <summary>
		/// Default footer for all pages. You must use GetRangeString or similar to obtain a string that can be sent to Excel.
		/// See TFlxHFImage for using images inside footers.
		/// </summary>
		public string DefaultFooter
		{
			get {return CellStr(fDefaultFooter);}
			set {fDefaultFooter = value;}
		}

		/// <summary>
		/// Even header. only used if DiffEvenPages is true.
		/// </summary>
		public string EvenHeader
		{
			get {return CellStr(fEvenHeader);}
			set {fEvenHeader = value;}
		}

		/// <summary>
		/// Even footer.only used if DiffEvenPages is true.
		/// </summary>
		public string EvenFooter
		{
			get {return CellStr(fEvenFooter);}
			set {fEvenFooter= value;}
		}

		/// <summary>
		/// First page header. Only used if DiffFirstPage is true.
		/// </summary>
		public string FirstHeader
		{
			get {return CellStr(fFirstHeader);}
			set {fFirstHeader = value;}
		}

		/// <summary>
		/// First page footer. Only used if DiffFirstPage is true.
		/// </summary>
		public string FirstFooter
		{
			get {return CellStr(fFirstFooter);}
			set {fFirstFooter = value;}
		}

		/// <summary>
		/// If true, the first header and footer will be FirstHeader and FirstFooter. If false,
		/// DefaultHeader and DefaultFooter will be used.
		/// </summary>
		public bool DiffFirstPage
		{
			get {return fDiffFirstPage;}
			set {fDiffFirstPage = value;}
		}

		/// <summary>
		/// If true, the even header and footer will be EvenHeader and EvenFooter. If false,
		/// DefaultHeader and DefaultFooter will be used.
		/// </summary>
		public bool DiffEvenPages
		{
			get {return fDiffEvenPages;}
			set {fDiffEvenPages = value;}
		}

		/// <summary>
		/// If true, the header and footer will scale when the page scales.
		/// </summary>
		/// <remarks>Ignored in XLS files.</remarks>
		public bool ScaleWithDoc
		{
			get {return fScaleWithDoc; }
			set { fScaleWithDoc = value; }
		}

		/// <summary>
		/// If true, the header and footer margins should be aligned with the page margins.
		/// </summary>
		/// <remarks>Ignored in XLS files.</remarks>
		public bool AlignMargins
		{
			get {return fAlignMargins; }
			set { fAlignMargins = value; }
		}

		/// <summary>
		/// Gets the appropiate header to use for a given page skip.
		/// </summary>
		/// <param name="currentPage">Page the Header will go.</param>
		/// <returns>Header value.</returns>
		public string GetHeader(int currentPage)
		{
			switch (GetHeaderAndFooterKind(currentPage))
			{
				case THeaderAndFooterKind.FirstPage:
					return FirstHeader;
				case THeaderAndFooterKind.EvenPages:
					return EvenHeader;
				default:
					return DefaultHeader;
			}
		}

		/// <summary>
		/// Gets the appropiate footer to use for a given page skip.
		/// </summary>
		/// <param name="currentPage">Page the Footer will go.</param>
		/// <returns>Footer value.</returns>
		public string GetFooter(int currentPage)
		{
			switch (GetHeaderAndFooterKind(currentPage))
			{
				case THeaderAndFooterKind.FirstPage:
					return FirstFooter;
				case THeaderAndFooterKind.EvenPages:
					return EvenFooter;
				default:
					return DefaultFooter;
			}
		}

		/// <summary>
		/// Gets the kind of header or footer that should go in the specified page.
		/// </summary>
		/// <param name="currentPage">Page the Header or Footer will go.</param>
		/// <returns>The kind of header or footer that should go in the specified page.</returns>
		public THeaderAndFooterKind GetHeaderAndFooterKind(int currentPage)
		{
			// Page 1 uses the first-page text only when DiffFirstPage is set; otherwise it uses
			// the default text. Even pages use the even text when DiffEvenPages is set, and other
			// odd pages always use the default. With DiffEvenPages set, page 2 gives EvenPages and
			// page 3 gives Default. Page 0 counts as even, and negative odd numbers give Default.
			if (currentPage == 1)
			{
				if (DiffFirstPage) return THeaderAndFooterKind.FirstPage;
				return THeaderAndFooterKind.Default;
			}

			else
			{
				if (currentPage % 2 == 0)
				{
					if (DiffEvenPages) return THeaderAndFooterKind.EvenPages;
					return THeaderAndFooterKind.Default;
				}
				else
				{
					return THeaderAndFooterKind.Default;
				}
			}
		}

		/// <summary>
		/// Overrides Equals.
		/// </summary>
		public override bool Equals(object obj)
		{
			// Comparison goes through the properties, so a null text and an empty text count as
			// equal.
			if (!(obj is THeaderAndFooter)) return false;
			THeaderAndFooter v = (THeaderAndFooter)obj;
			return v == this;
		}

		/// <summary>
		/// Overrides ==.
		/// </summary>
		public static bool operator ==(THeaderAndFooter o1, THeaderAndFooter o2)
		{
			return o2.AlignMargins == o1.AlignMargins &&
				o2.DiffEvenPages == o1.DiffEvenPages &&
				o2.DiffFirstPage == o1.DiffFirstPage &&
				o2.ScaleWithDoc == o1.ScaleWithDoc &&
				o2.DefaultHeader == o1.DefaultHeader &&
				o2.DefaultFooter == o1.DefaultFooter &&
				o2.FirstHeader == o1.FirstHeader &&
				o2.FirstFooter == o1.FirstFooter &&
				o2.EvenHeader == o1.EvenHeader &&
				o2.EvenFooter == o1.EvenFooter;

		}

		/// <summary>
		/// Overrides !=.
		/// </summary>
		public static bool operator !=(THeaderAndFooter o1, THeaderAndFooter o2)
		{
			return !(o1 == o2);
		}

		/// <summary>
		/// Overrides GetHashCode.
		/// </summary>
		public override int GetHashCode()
		{
			// Hashes the same properties that == compares, after the null-to-empty mapping, so
			// equal values always give equal hashes.
			int[] arr = 
				{
				AlignMargins.GetHashCode(),
				DiffEvenPages.GetHashCode(),
				DiffFirstPage.GetHashCode(),
				ScaleWithDoc.GetHashCode(),
				DefaultHeader.GetHashCode(),
				DefaultFooter.GetHashCode(),
				FirstHeader.GetHashCode(),
				FirstFooter.GetHashCode(),
				EvenHeader.GetHashCode(),
				EvenFooter.GetHashCode()
				};

			return Support.HashCombiner.CombineHashes(arr);
		}

		#endregion
	}
}
