using System;

namespace FlexCel.Core
{
	/// <summary>
	/// Internal use.
	/// </summary>
	public class LoadLinkedFileEventArgs : EventArgs
	{
		/// <summary>
		/// FileName is fixed at construction; only Xls can change.
		/// </summary>
		private readonly string fFileName;
		private ExcelFile fFile;

		/// <summary>
		/// Internal use
		/// </summary>
		public LoadLinkedFileEventArgs(string aFileName)
		{
			fFileName = aFileName;
			// Xls stays null until an event handler assigns it.
			fFile = null;
		}

		/// <summary>
		/// Internal use
		/// </summary>
		public string FileName
		{
			get {return fFileName;}
		}

		/// <summary>
		/// Internal use
		/// </summary>
		public ExcelFile Xls
		{
			get {return fFile;}
			set {fFile = value;}
		}
	}
}
