/*
 * Carries print and rendering settings; instances come from two static properties that each build
 * a fresh object, while page and text metrics are static and shared by all.
 */
namespace Veldabex.BizObjects.Tas
{
	public class PrintOptions
	{
		/// <summary>
		/// Static, so a change here affects every PrintOptions at once.
		/// </summary>
		public static int PrintPageHeight = 150;
		public static int PrintPageRowWidth = 160;
		public float PageContentHeight = 150f;
		public bool RenderForLearnerView = false;
		public bool RenderForTasPlayer = false;

		public int MaxLinesInAnswersColumn = 25;
		public int MaxLinesInDocumentationColumn = 37;

		public static int LettersPerWord = 6;
		public static int LettersPerLine = 40;

		public string DateFormat = "dd.MM.yyyy";
		public string FooterLeft = string.Empty;
		public string FooterRight = string.Empty;
		public bool PrintPageNumbers = true;

		public int NavigationLanguageId = -1;

		public string RootUrl = string.Empty;
		public bool ResultIsPrinted = true;
		public string PrintStyleCss = string.Empty;

		public bool PrintWrongAnswers;

		/// <summary>
		/// Private, so outside code gets instances through LearnerView or AdminToolView.
		/// </summary>
		private PrintOptions()
		{
		}

		public static PrintOptions LearnerView
		{
			get
			{
				PrintOptions popts = new PrintOptions();
				popts.RenderForLearnerView = true;
				return popts;
			}
		}

		public static PrintOptions AdminToolView
		{
			get
			{
				// Returns plain defaults, with both render flags left false.
				return new PrintOptions();
			}
		}
	}
}
