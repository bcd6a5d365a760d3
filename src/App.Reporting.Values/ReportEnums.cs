namespace App.Reporting.Values
{
	/// <summary>
	/// What a report section is: a band over the records of a table, its header or footer, or a range that grows.
	/// </summary>
	internal enum WindowOption
	{
		Unknown,
		MasterBand,
		DataBand,
		DataHeader,
		DataFooter,
		FullDataSet,
		Dynamic,
		RowExpanded,
		ColumnExpanded,
		RowRangeExpanded,
		ColumnRangeExpanded
	}

	/// <summary>
	/// How an image or a row/column size is fitted: not at all, to its contents, or fitted but never smaller/larger.
	/// </summary>
	internal enum PageOrder
	{
		None,
		Fit,
		DontShrink,
		DontGrow
	}

	/// <summary>
	/// What a row height or column width tag does.
	/// </summary>
	internal enum BorderSide
	{
		Size,
		Show,
		Hide,
		Autofit
	}

	/// <summary>
	/// Which rows and columns the report autofits at the end: none, those marked with an autofit tag, or all.
	/// </summary>
	internal enum GridKind
	{
		None,
		Marked,
		All
	}

	/// <summary>
	/// The aggregate an aggregate tag computes.
	/// </summary>
	internal enum TAggregateType
	{
		Sum,
		Average,
		Max,
		Min
	}

	/// <summary>
	/// Which cell of a merged range gets the height or width an autofit computes.
	/// </summary>
	internal enum TAutofitMerged
	{
		None,
		Balanced,
		OnFirstCell,
		OnSecondCell,
		OnThirdCell,
		OnFourthCell,
		OnFifthCell,
		OnLastCell,
		OnLastCellMinusOne,
		OnLastCellMinusTwo,
		OnLastCellMinusThree,
		OnLastCellMinusFour
	}
}
