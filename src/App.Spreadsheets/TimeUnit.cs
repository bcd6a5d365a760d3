namespace App.Spreadsheets
{
	/// <summary>
	/// The unit of a date axis: the values of its series are counted in days, months or years.
	/// </summary>
	internal enum TimeUnit
	{
		Days,
		Months,
		Years
	}
}
