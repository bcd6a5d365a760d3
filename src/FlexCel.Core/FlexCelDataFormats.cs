using System;


#if (MONOTOUCH || ANDROID || PORTABLE)
using ArgumentException = System.ArgumentException;
using ArgumentNullException = System.ArgumentNullException;
using ArgumentOutOfRangeException = System.ArgumentOutOfRangeException;
#else
using System.Security.Permissions;
using System.Drawing.Imaging;
#endif
namespace FlexCel.Core
{
	/// <summary>
	/// Predefined formats
	/// </summary>
	public static class FlexCelDataFormats
	{
		/// <summary>
		/// Native Excel 97-2003 data format.
		/// </summary>
		public static string Excel97
		{
			get
			{
				return "Biff8";
			}
		}
	}
}
