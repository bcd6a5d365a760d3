using System;

namespace FlexCel.AddinFunctions
{
	/// <summary>
	/// Date helpers shared by the bond and date add-in functions.
	/// </summary>
	internal abstract class BaseBondsImpl
	{
		internal static DateTime LastDayOfMonth(DateTime dt)
		{
			return new DateTime(dt.Year, dt.Month, DateTime.DaysInMonth(dt.Year, dt.Month));
		}
	}
}
