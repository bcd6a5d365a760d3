using System;

#if (MONOTOUCH || ANDROID || PORTABLE)
using ArgumentNullException = System.ArgumentNullException;
#endif
namespace FlexCel.Core
{

	/// <summary>
	/// This class encapsulates a set of Pitch And Family, created in a printer driver.
	/// </summary>
	public class TPrinterDriverSettings
	{
		private byte[] data;
		/// <summary>
		/// Creates an instance of this object.
		/// </summary>
		/// <param name="aData">Settings for the driver.</param>
		public TPrinterDriverSettings(byte[] aData)
		{
			if (aData != null)
			{
				data = new byte[aData.Length];
				aData.CopyTo(data, 0);
			}
			else
			{
				data = null;
			}
		}

		/// <summary>
		/// Returns the data for the driver.
		/// </summary>
		public byte[] GetData()
		{
			return data;
		}

		/// <summary>
		/// Compares two settings.
		/// </summary>
		/// <param name="obj"></param>
		/// <returns></returns>
		public override bool Equals(object obj)
		{
			TPrinterDriverSettings s = obj as TPrinterDriverSettings;
			if (s == null) return false;
			return Support.SystemUtils.BytesEqual(data, s.data);
		}

		/// <summary>
		/// Returns true if two settings are identical.
		/// </summary>
		/// <param name="o1"></param>
		/// <param name="o2"></param>
		/// <returns></returns>
		public static bool operator == (TPrinterDriverSettings o1, TPrinterDriverSettings o2)
		{
			if (((object) o1) == null)
			{
				return ((object) o2 == null);
			}
			return o1.Equals(o2);
		}


		/// <summary>
		/// Returns true if the settings are different.
		/// </summary>
		/// <param name="s1"></param>
		/// <param name="s2"></param>
		/// <returns></returns>
		public static bool operator != (TPrinterDriverSettings s1, TPrinterDriverSettings s2)
		{
			if (((object) s1) == null)
			{
				return ((object) s2 != null);
			}
			return !s1.Equals(s2);
		}

		/// <summary>
		/// Returns the hashcode of the settings
		/// </summary>
		/// <returns></returns>
		public override int GetHashCode()
		{
			if (data == null) return 0;
			int hash = 0;
			unchecked
			{
				foreach (byte b in data) hash = hash * 31 + b;
			}
			return hash;
		}
	}
}
