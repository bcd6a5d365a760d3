/*
 * Holds five workbook-protection records and writes them as one block. GetSize sums the size of
 * each non-null record, and WriteAll writes those same records in the same order, so the two
 * results agree. The fields are reached through properties named for the protection each one
 * carries.
 */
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

    // the names the records hand themselves to the workbook protection with
    internal WindowProtectRecord WindowProtect { get { return seriesRecord; } set { seriesRecord = value; } }
    internal ProtectRecord Protect { get { return titleRecord; } set { titleRecord = value; } }
    internal PasswordRecord Password { get { return formatRecord; } set { formatRecord = value; } }
    internal ProtectionRevisionRecord ProtectionRevision { get { return layoutRecord; } set { layoutRecord = value; } }
    internal PasswordRecordV2 ProtectionRevisionPassword { get { return shapeRecord; } set { shapeRecord = value; } }

    /// <summary>
    /// Null records add nothing, so a group with all five fields null has size 0.
    /// </summary>
    internal int GetSize()
    {
        int ret = 0;

        if (seriesRecord != null)
        {
            ret += seriesRecord.GetRecordSize();
        }

        if (titleRecord != null)
        {
            ret += titleRecord.GetRecordSize();
        }

        if (formatRecord != null)
        {
            ret += formatRecord.GetRecordSize();
        }

        if (layoutRecord != null)
        {
            ret += layoutRecord.GetRecordSize();
        }

        if (shapeRecord != null)
        {
            ret += shapeRecord.GetRecordSize();
        }


        return ret;
    }


    /// <summary>
    /// Writes in a fixed order: window protection, protect, password, revision, then revision
    /// password. A skipped record leaves no gap. Any record added here must also be counted in
    /// GetSize.
    /// </summary>
    internal void WriteAll(IBinaryWriter stream, RecordWriteContext activeCell)
    {
        if (seriesRecord != null)
        {
            seriesRecord.WriteTo(stream, activeCell, 0);
        }

        if (titleRecord != null)
        {
            titleRecord.WriteTo(stream, activeCell, 0);
        }

        if (formatRecord != null)
        {
            formatRecord.WriteTo(stream, activeCell, 0);
        }

        if (layoutRecord != null)
        {
            layoutRecord.WriteTo(stream, activeCell, 0);
        }

        if (shapeRecord != null)
        {
            shapeRecord.WriteTo(stream, activeCell, 0);
        }


    }
}
}
