namespace FlexCel.Pdf
{
	/// <summary>
	/// An entry of the outline (bookmarks) of a PDF document.
	/// </summary>
	public class TBookmark
	{
		private string title;

		public TBookmark(string aTitle)
		{
			title = aTitle;
		}

		/// <summary>The text of the entry.</summary>
		public string Title { get { return title; } set { title = value; } }
	}
}
