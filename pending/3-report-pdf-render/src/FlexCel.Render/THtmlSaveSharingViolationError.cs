using FlexCel.Core;

namespace FlexCel.Render
{
	/// <summary>
	/// Reported through FlexCelTrace when a file of an HTML export was not written because another process holds it.
	/// </summary>
	public class THtmlSaveSharingViolationError : TFlexCelErrorInfo
	{
		private readonly string fileName;

		public THtmlSaveSharingViolationError(string aMessage, string aFileName) : base(aMessage)
		{
			fileName = aFileName;
		}

		/// <summary>The file that was not written.</summary>
		public string FileName { get { return fileName; } }
	}
}
