using System.IO;
using App.Spreadsheets;

namespace FlexCel.Render
{
	/// <summary>
	/// Where the CSS of an HTML export goes when it is kept in a file of its own: the writer of that file and the url
	/// the HTML links to. The classes of all the pages exported with it are kept together.
	/// </summary>
	public class TCssInformation
	{
		internal readonly StyleCache styles = new StyleCache();
		private readonly TextWriter data;
		private readonly string url;

		public TCssInformation(TextWriter aData, string aUrl)
		{
			data = aData;
			url = aUrl;
		}

		/// <summary>The writer of the CSS file; null writes the styles inside the HTML page.</summary>
		public TextWriter Data { get { return data; } }

		/// <summary>The url of the CSS file, as the HTML page links it.</summary>
		public string Url { get { return url; } }
	}

	/// <summary>
	/// Base of the tabs that switch between the sheets of a multi-sheet HTML export.
	/// </summary>
	public abstract class TSheetSelector
	{
	}
}
