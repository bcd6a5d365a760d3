using FlexCel.Core;

namespace XlsRecords
{
internal class AxisRecordGroup
{
    internal ProtectRecord titleRecord;
    internal ScenarioProtectRecord seriesRecord;
    internal ObjectProtectRecord gridRecord;
    internal PasswordRecord formatRecord;
    internal ShapeRecordTyped legendRecord;

    internal static AxisRecordGroup Clone(AxisRecordGroup old, ObjectLinkInfo book)
    {
        AxisRecordGroup result = new AxisRecordGroup();
        if (old != null)
        {
            result.titleRecord = (ProtectRecord)BiffRecord.Clone(old.titleRecord, book);
            result.seriesRecord = (ScenarioProtectRecord)BiffRecord.Clone(old.seriesRecord, book);
            result.gridRecord = (ObjectProtectRecord)BiffRecord.Clone(old.gridRecord, book);
            result.formatRecord = (PasswordRecord)BiffRecord.Clone(old.formatRecord, book);
            result.legendRecord = (ShapeRecordTyped)BiffRecord.Clone(old.legendRecord, book);
        }

        return result;
    }

    internal int GetFullSize()
    {
        int ret = 0;

        if (titleRecord != null)
        {
            ret += titleRecord.DataSize();
        }

        if (seriesRecord != null)
        {
            ret += seriesRecord.DataSize();
        }

        if (gridRecord != null)
        {
            ret += gridRecord.DataSize();
        }

        if (formatRecord != null)
        {
            ret += formatRecord.DataSize();
        }

        return ret;
    }

    internal int GetBasicSize()
    {
        int ret = 0;

        if (titleRecord != null)
        {
            ret += titleRecord.DataSize();
        }

        if (formatRecord != null)
        {
            ret += formatRecord.DataSize();
        }

        return ret;
    }

    internal int GetLegendSize()
    {
        int ret = 0;

        if (legendRecord != null)
        {
            ret += legendRecord.DataSize();
        }

        return ret;
    }


    internal void WriteFull(IBinaryWriter stream, RecordWriteContext activeCell)
    {
        if (titleRecord != null)
        {
            titleRecord.WriteRecords(stream, activeCell, 0);
        }

        if (seriesRecord != null)
        {
            seriesRecord.WriteRecords(stream, activeCell, 0);
        }

        if (gridRecord != null)
        {
            gridRecord.WriteRecords(stream, activeCell, 0);
        }

        if (formatRecord != null)
        {
            formatRecord.WriteRecords(stream, activeCell, 0);
        }
    }

    internal void WriteBasic(IBinaryWriter stream, RecordWriteContext activeCell)
    {
        if (titleRecord != null)
        {
            titleRecord.WriteRecords(stream, activeCell, 0);
        }

        if (formatRecord != null)
        {
            formatRecord.WriteRecords(stream, activeCell, 0);
        }
    }

    internal void WriteLegend(IBinaryWriter stream, RecordWriteContext activeCell)
    {
        if (legendRecord != null)
        {
            legendRecord.WriteRecords(stream, activeCell, 0);
        }
    }


}
}
