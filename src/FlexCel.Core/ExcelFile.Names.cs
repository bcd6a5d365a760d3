namespace FlexCel.Core
{
	public abstract partial class ExcelFile
	{
		/// <summary>Defined names that refer to a range. A workbook that keeps none has 0.</summary>
		public virtual int NamedRangeCount { get { return 0; } }

		/// <summary>The defined name at index (1 based).</summary>
		public virtual TXlsNamedRange GetNamedRange(int index)
		{
			FlxMessages.ThrowException(FlxErr.ErrInvalidIndex, index, NamedRangeCount);
			return null;
		}

		/// <summary>Hyperlinks of the active sheet. A workbook that keeps none has 0.</summary>
		public virtual int HyperLinkCount { get { return 0; } }

		/// <summary>The cells the hyperlink at index (1 based) covers.</summary>
		public virtual TXlsCellRange GetHyperLinkCellRange(int index)
		{
			FlxMessages.ThrowException(FlxErr.ErrInvalidIndex, index, HyperLinkCount);
			return null;
		}

		/// <summary>The hyperlink at index (1 based).</summary>
		public virtual THyperLink GetHyperLink(int index)
		{
			FlxMessages.ThrowException(FlxErr.ErrInvalidIndex, index, HyperLinkCount);
			return null;
		}
	}
}
