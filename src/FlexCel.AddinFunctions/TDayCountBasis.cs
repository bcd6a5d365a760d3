using System;

namespace FlexCel.AddinFunctions
{
	/// <summary>
	/// Day count basis of the financial functions.
	/// </summary>
	internal enum TDayCountBasis
	{
		UsPsa30_360 = 0,
		ActualActual = 1,
		Actual360 = 2,
		Actual365 = 3,
		European30_360 = 4
	}
}
