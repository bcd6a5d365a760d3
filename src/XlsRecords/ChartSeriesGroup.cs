using FlexCel.Core;

namespace XlsRecords
{
internal class ChartSeriesGroup
{
    internal WindowProtectRecord seriesRecord;
    internal ProtectRecord titleRecord;
    internal PasswordRecord formatRecord;
    internal ProtectionRevisionRecord layoutRecord;
    internal PasswordRecordV2 shapeRecord;

    internal int GetSize()
    {
        int ret = 0;

        if (seriesRecord != null)
        {
            ret += seriesRecord.DataSize();
        }

        if (titleRecord != null)
        {
            ret += titleRecord.DataSize();
        }

        if (formatRecord != null)
        {
            ret += formatRecord.DataSize();
        }

        if (layoutRecord != null)
        {
            ret += layoutRecord.DataSize();
        }

        if (shapeRecord != null)
        {
            ret += shapeRecord.DataSize();
        }


        return ret;
    }


    internal void WriteAll(IBinaryWriter stream, RecordWriteContext activeCell)
    {
        if (seriesRecord != null)
        {
            seriesRecord.WriteRecords(stream, activeCell, 0);
        }

        if (titleRecord != null)
        {
            titleRecord.WriteRecords(stream, activeCell, 0);
        }

        if (formatRecord != null)
        {
            formatRecord.WriteRecords(stream, activeCell, 0);
        }

        if (layoutRecord != null)
        {
            layoutRecord.WriteRecords(stream, activeCell, 0);
        }

        if (shapeRecord != null)
        {
            shapeRecord.WriteRecords(stream, activeCell, 0);
        }


    }
}
}
