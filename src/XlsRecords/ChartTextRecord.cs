/*
 * Chart text records gathered while a chart is built from BIFF records. The base type appends
 * itself to the chart's text record list. Title, legend and label records instead fill their
 * single slot when the build context is a ChartContextState, and fall back to the list otherwise.
 * Axis and second series records keep the base Accept, but when applied to a workbook they go into
 * its pivot record list. No type adds state beyond the raw data passed to BiffRecord2.
 */
using FlexCel.XlsAdapter;

namespace XlsRecords
{
	#region Interface
	internal class ChartTextRecord : BiffRecord2
	{
		#region Constructors
		internal ChartTextRecord(int globalSheetIndex, byte[] data)
			: base(globalSheetIndex, data)
		{
		}

		#endregion

		#region BIFF methods
		/// <summary>
		/// Records are appended in the order Accept is called, so the list keeps arrival order; the
		/// row, reader and entry arguments are not used here.
		/// </summary>
		internal override void Accept(ChartBuildContext context, int row, XlsWriterBase reader, ref SheetEntry entry)
		{
			context.Chart.TextRecords.Add(this);
		}
		#endregion
	}
	#endregion

	/// <summary>
	/// Adds nothing to the base, so it lands in the chart's text record list like a plain text
	/// record.
	/// </summary>
	internal class ChartTextLinkRecord : ChartTextRecord
	{
		#region Constructors
		internal ChartTextLinkRecord(int globalSheetIndex, byte[] data)
			: base(globalSheetIndex, data)
		{
		}

		#endregion
	}

	internal class ChartAxisRecord : ChartTextRecord
	{
		#region Constructors
		internal ChartAxisRecord(int globalSheetIndex, byte[] data)
			: base(globalSheetIndex, data)
		{
		}
		#endregion

		#region Methods

		internal override void AddTo(WorkbookModel workbook, ApplyContext context)
		{
			workbook.GetPivotRecords().Add(this); 
		}

		#endregion
	}

	internal class ChartSeriesRecord2 : ChartTextRecord
	{
		#region Constructors
		internal ChartSeriesRecord2(int globalSheetIndex, byte[] data)
			: base(globalSheetIndex, data)
		{
		}
		#endregion

		#region Methods

		internal override void AddTo(WorkbookModel workbook, ApplyContext context)
		{
			workbook.GetPivotRecords().Add(this); 
		}

		#endregion
	}

	internal class ChartTitleRecord : ChartTextRecord
	{
		#region Constructors
		internal ChartTitleRecord(int globalSheetIndex, byte[] data)
			: base(globalSheetIndex, data)
		{
		}
		#endregion
		#region Methods

		/// <summary>
		/// A second title record under the same ChartContextState replaces the first, since the
		/// slot holds one record.
		/// </summary>
		internal override void Accept(ChartBuildContext context, int row, XlsWriterBase reader, ref SheetEntry entry)
		{
			var cc = context as ChartContextState;
			if (cc != null)
			{
				cc.Title = this;
				return;
			}

			base.Accept(context, row, reader, ref entry);
		}
		#endregion
	}

	internal class ChartLegendRecord : ChartTextRecord
	{
		#region Constructors
		internal ChartLegendRecord(int globalSheetIndex, byte[] data)
			: base(globalSheetIndex, data)
		{
		}
		#endregion

		#region Methods
		internal override void Accept(ChartBuildContext context, int row, XlsWriterBase reader, ref SheetEntry entry)
		{
			var cc = context as ChartContextState;
			if (cc != null)
			{
				cc.Legend = this;
				return;
			}

			base.Accept(context, row, reader, ref entry);
		}
		#endregion
	}

	internal class ChartLabelRecord : ChartTextRecord
	{
		#region Constructors
		internal ChartLabelRecord(int globalSheetIndex, byte[] data)
			: base(globalSheetIndex, data)
		{
		}
		#endregion

		#region Methods
		internal override void Accept(ChartBuildContext context, int row, XlsWriterBase reader, ref SheetEntry entry)
		{
			var cc = context as ChartContextState;
			if (cc != null)
			{
				cc.Label = this;
				return;
			}

			base.Accept(context, row, reader, ref entry);
		}
		#endregion
	}
}
