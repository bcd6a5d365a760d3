/*
 * Collects three workbook-level records and a container of view records, for measuring and
 * writing. GetTotalSize counts all four parts, but writing is split. WriteFirstBlock emits
 * firstBlock alone. WriteAllBlocks emits the view records, then secondBlock and thirdBlock. Both
 * writes are needed to produce the measured size.
 */
using FlexCel.Core;

namespace XlsRecords
{
internal class ObjectProtectionSet
{
    internal WriteProtectRecord firstBlock;
    internal SheetNameRecord secondBlock;
    internal FileSharingRecord thirdBlock;

    internal RecordContainerBase viewRecords;

    // the names the records hand themselves to the workbook with
    internal WriteProtectRecord WriteProtect { get { return firstBlock; } set { firstBlock = value; } }
    internal SheetNameRecord WriteAccess { get { return secondBlock; } set { secondBlock = value; } }
    internal FileSharingRecord FileSharing { get { return thirdBlock; } set { thirdBlock = value; } }

    /// <summary>
    /// The container is created here so the size and write methods can use viewRecords without a
    /// null check.
    /// </summary>
    internal ObjectProtectionSet()
    {
        viewRecords = new RecordContainerBase();
    }

    internal long GetTotalSize()
    {
        long ret = viewRecords.TotalRecordSize();

        if (firstBlock != null)
        {
            ret += firstBlock.GetRecordSize();
        }

        if (secondBlock != null)
        {
            ret += secondBlock.GetRecordSize();
        }

        if (thirdBlock != null)
        {
            ret += thirdBlock.GetRecordSize();
        }

        return ret;
    }

    internal void WriteFirstBlock(IBinaryWriter stream, RecordWriteContext activeCell)
    {
        if (firstBlock != null)
        {
            firstBlock.WriteTo(stream, activeCell, 0);
        }
    }

    /// <summary>
    /// firstBlock is not written here; only WriteFirstBlock emits it.
    /// </summary>
    internal void WriteAllBlocks(IBinaryWriter visitor, RecordWriteContext activeCell)
    {
        viewRecords.WriteRecords(visitor, activeCell, 0);

        if (secondBlock != null)
        {
            secondBlock.WriteTo(visitor, activeCell, 0);
        }

        if (thirdBlock != null)
        {
            thirdBlock.WriteTo(visitor, activeCell, 0);
        }
    }
}
}
