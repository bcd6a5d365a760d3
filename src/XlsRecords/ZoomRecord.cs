/*
 * Stores zoom as a fraction, with the numerator at offset 0 and the denominator at offset 2.
 * Reading returns the rounded percentage, or 100 when the denominator is 0. Setting clamps to
 * 10-400 and stores value/100, so a 3/4 fraction reads as 75.
 */
using System;
namespace XlsRecords
{
	internal class ZoomRecord : BiffRecord2
	{
		internal ZoomRecord(int recordId, byte[] data) : base(recordId, data)
		{
		}
		internal ZoomRecord(int zoom) : base(160, new byte[4])
		{
			this.set_Zoom(zoom);
		}
		[System.Runtime.CompilerServices.SpecialName]
		internal int get_Zoom()
		{
			if (this.GetWord(2) == 0)
			{
				return 100;
			}
			return (int)System.Math.Round(100d * this.GetWord(0) / this.GetWord(2));
		}
		[System.Runtime.CompilerServices.SpecialName]
		internal void set_Zoom(int value)
		{
			int clamped;
			if (value < 10)
			{
				clamped = 10;
			}
			else if (value > 400)
			{
				clamped = 400;
			}
			else
			{
				clamped = value;
			}
			this.SetWord(0, clamped);
			this.SetWord(2, 100);
		}
		internal override void Accept(ChartBuildContext context, int row, XlsWriterBase reader, ref SheetEntry entry)
		{
			context.CurrentSheet.Zoom = this;
		}
	}
}
