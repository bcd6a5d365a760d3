using FlexCel.Core;

namespace XlsRecords
{
	/// <summary>
	/// One element of a pivot cache definition or pivot table part. Elements FlexCel doesn't read are kept as
	/// the xml they were read from and written back the same way; the ones it reads override the calls below.
	/// </summary>
	internal class PivotElement
	{
		/// <summary>
		/// The base WriteTo writes this back verbatim, so it must already be a complete xml
		/// fragment.
		/// </summary>
		private string xml;

		internal PivotElement(string xml)
		{
			this.xml = xml;
		}

		internal virtual void WriteTo(ZipPackageWriter writer)
		{
			writer.WriteRaw(xml);
		}

		/// <summary>
		/// Does nothing here, so an element kept only as xml isn't changed when cells move.
		/// </summary>
		internal virtual void ForwardCellChange(TXlsCellRange cellRange, int rowCount, int columnCount, ObjectLinkInfo link)
		{
		}

		internal virtual void ForwardCellRemove(TXlsCellRange cellRange, int rowCount, int columnCount, ObjectLinkInfo link)
		{
		}

		internal virtual void ForwardRecalc(int fromIndex, int toIndex, ChangeNotice notice)
		{
		}
	}
}
