using System;

namespace FlexCel.Core
{
	/// <summary>
	/// Arguments of the OnPassword event: the handler sets the password to open the file.
	/// </summary>
	public class OnPasswordEventArgs : EventArgs
	{
		private readonly ExcelFile FXls;

		public OnPasswordEventArgs(ExcelFile aXls)
		{
			FXls = aXls;
			Password = string.Empty;
		}

		public ExcelFile Xls { get { return FXls; } }
		public string Password { get; set; }
	}

	public delegate void OnPasswordEventHandler(object sender, OnPasswordEventArgs e);

	/// <summary>
	/// The protection of a workbook: the password to open it.
	/// </summary>
	public class TProtection
	{
		private readonly ExcelFile FXls;

		public TProtection(ExcelFile aXls)
		{
			FXls = aXls;
		}

		public ExcelFile Xls { get { return FXls; } }

		/// <summary>Password used to open an encrypted file.</summary>
		public string OpenPassword { get; set; } = string.Empty;

		/// <summary>Called when the file is encrypted and OpenPassword doesn't open it.</summary>
		public event OnPasswordEventHandler OnPasswordEvent;

		internal void OnPassword(OnPasswordEventArgs e)
		{
			if (OnPasswordEvent != null) OnPasswordEvent(this, e);
		}

		internal bool AssignedOnPassword()
		{
			return OnPasswordEvent != null;
		}
	}
}
