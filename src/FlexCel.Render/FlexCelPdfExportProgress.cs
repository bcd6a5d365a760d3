using System;

using FlexCel.Core;

namespace FlexCel.Render
{
    /// <summary>
    /// Keeps the current state of the export to pdf.
    /// </summary>
    public class FlexCelPdfExportProgress
    {

        /// <summary>
        /// Each field is volatile on its own, so a reader on another thread sees fresh values, but
        /// Page and TotalPage are not updated together and may come from different moments.
        /// </summary>
        private volatile int FPage;
        private volatile int FTotalPage;

        /// <summary>
        /// Only the exporter creates this; it starts with both counters at zero.
        /// </summary>
        internal FlexCelPdfExportProgress()
        {
            Clear();
        }

        /// <summary>
        /// Resets both counters to zero, so between exports a reader sees 0 of 0.
        /// </summary>
        internal void Clear()
        {
            FPage = 0;
            FTotalPage = 0;
        }

        /// <summary>
        /// Stored as given, with no range check against TotalPage.
        /// </summary>
        internal void SetPage(int page)
        {
            FPage = page;
        }

        internal void SetTotalPage(int totalPage)
        {
            FTotalPage = totalPage;
        }

        /// <summary>
        /// Current page being exported.
        /// </summary>
        public int Page { get { return FPage; } }
        /// <summary>
        /// Total number of pages to export.
        /// </summary>
        public int TotalPage { get { return FTotalPage; } }

    }

    /// <summary>
    /// Class to add to FlexCelPdfExport when using the PageEvents.
    /// </summary>
    public class PageEventArgs : EventArgs
    {
        /// <summary>
        /// All fields are readonly, so the values a handler sees cannot change during the event.
        /// </summary>
        private readonly int FCurrentPage;
        private readonly int FCurrentPageInSheet;
        private readonly FlexCel.Pdf.PdfWriter FPdfWriter;
        /// <summary>
        /// Creates a new instance of the class.
        /// </summary>
        /// <param name="aPdfWriter">Writer used to create the page. All pdf drawings must use this writer.</param>
        /// <param name="aCurrentPage">Current page number being printed.</param>
        /// <param name="aCurrentPageInSheet">When a document page area has more pages than the original document, this number
        /// indicates the 1 based number of the page within the page area. Otherwise it equals aCurrentPage.</param>
        public PageEventArgs(FlexCel.Pdf.PdfWriter aPdfWriter, int aCurrentPage, int aCurrentPageInSheet)
        {
            FPdfWriter = aPdfWriter;
            FCurrentPage = aCurrentPage;
            FCurrentPageInSheet = aCurrentPageInSheet;
        }

        /// <summary>
        /// The PdfDocument used to create the pdf file. Use this object to do any drawings in the pdf you need.
        /// </summary>
        public FlexCel.Pdf.PdfWriter File { get { return FPdfWriter; } }
        /// <summary>
        /// Number of the page being drawn.
        /// </summary>
        public int CurrentPage { get { return FCurrentPage; } }

        /// <summary>
        /// When a document page area has more pages than the original document, this number
        /// indicates the 1 based number of the page within the page area. Otherwise it equals CurrentPage.
        /// </summary>
        public int CurrentPageInSheet { get { return FCurrentPageInSheet; } }
    }

    /// <summary>
    /// Class to add to FlexCelPdfExport when using the BookmarkEvents.
    /// </summary>
    public class GetBookmarkInformationArgs : EventArgs
    {
        private readonly int FCurrentPage;
        private readonly int FCurrentPageInSheet;
        private readonly FlexCel.Pdf.PdfWriter FPdfWriter;
        /// <summary>
        /// The reference is readonly: handlers work on the bookmark passed to the constructor and
        /// cannot replace it through this class.
        /// </summary>
        private readonly FlexCel.Pdf.TBookmark FBookmark;
        /// <summary>
        /// Creates a new instance of the class.
        /// </summary>
        /// <param name="aPdfWriter">Writer used to create the page. All pdf drawings must use this writer.</param>
        /// <param name="aCurrentPage">Current page number being printed.</param>
        /// <param name="aCurrentPageInSheet">When a document page area has more pages than the original document, this number
        /// indicates the 1 based number of the page within the page area. Otherwise it equals aCurrentPage.</param>
        /// <param name="aBookmark">This is an "out" parameter with the bookmark that will be created.</param>
        public GetBookmarkInformationArgs(FlexCel.Pdf.PdfWriter aPdfWriter, int aCurrentPage, int aCurrentPageInSheet, FlexCel.Pdf.TBookmark aBookmark)
        {
            FPdfWriter = aPdfWriter;
            FCurrentPage = aCurrentPage;
            FCurrentPageInSheet = aCurrentPageInSheet;
            FBookmark = aBookmark;
        }

        /// <summary>
        /// The PdfDocument used to create the pdf file. Use this object to do any drawings in the pdf you need.
        /// </summary>
        public FlexCel.Pdf.PdfWriter File { get { return FPdfWriter; } }
        /// <summary>
        /// Number of the page being drawn.
        /// </summary>
        public int CurrentPage { get { return FCurrentPage; } }

        /// <summary>
        /// When a document page area has more pages than the original document, this number
        /// indicates the 1 based number of the page within the page area. Otherwise it equals CurrentPage.
        /// </summary>
        public int CurrentPageInSheet { get { return FCurrentPageInSheet; } }

        /// <summary>
        /// You can create the bookmark here.
        /// </summary>
        public FlexCel.Pdf.TBookmark Bookmark { get { return FBookmark; } }
    }

}
