/*
 * Groups five sheet-protection records so that a sheet can clone, measure and write them as one
 * unit. Each record sits in a field and is also reached through a property with its protection
 * name. Any record may be null, and then it is skipped. Sizes and writes come in three matching
 * pairs: the full set of four records, the basic set of two, and the legend record alone. Callers
 * must measure and write the same subset.
 */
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

    // the names the records hand themselves to the sheet protection with
    internal ProtectRecord Protect { get { return titleRecord; } set { titleRecord = value; } }
    internal ScenarioProtectRecord ScenarioProtect { get { return seriesRecord; } set { seriesRecord = value; } }
    internal ObjectProtectRecord ObjectProtect { get { return gridRecord; } set { gridRecord = value; } }
    internal PasswordRecord Password { get { return formatRecord; } set { formatRecord = value; } }
    internal ShapeRecordTyped FeatHeader { get { return legendRecord; } set { legendRecord = value; } }

    /// <summary>
    /// Returns a new group even when old is null, and then all five fields stay null. Otherwise
    /// each record is cloned through BiffRecord.Clone with book.
    /// </summary>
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

    /// <summary>
    /// Sums titleRecord, seriesRecord, gridRecord and formatRecord but not legendRecord, which
    /// mirrors WriteFull. Counting a record here without writing it there would misstate the stream
    /// length.
    /// </summary>
    internal int GetFullSize()
    {
        int ret = 0;

        if (titleRecord != null)
        {
            ret += titleRecord.GetRecordSize();
        }

        if (seriesRecord != null)
        {
            ret += seriesRecord.GetRecordSize();
        }

        if (gridRecord != null)
        {
            ret += gridRecord.GetRecordSize();
        }

        if (formatRecord != null)
        {
            ret += formatRecord.GetRecordSize();
        }

        return ret;
    }

    /// <summary>
    /// Counts only titleRecord and formatRecord, the same two records that WriteBasic emits.
    /// </summary>
    internal int GetBasicSize()
    {
        int ret = 0;

        if (titleRecord != null)
        {
            ret += titleRecord.GetRecordSize();
        }

        if (formatRecord != null)
        {
            ret += formatRecord.GetRecordSize();
        }

        return ret;
    }

    internal int GetLegendSize()
    {
        int ret = 0;

        if (legendRecord != null)
        {
            ret += legendRecord.GetRecordSize();
        }

        return ret;
    }


    /// <summary>
    /// Writes in the same order and subset that GetFullSize counts. legendRecord is left for
    /// WriteLegend.
    /// </summary>
    internal void WriteFull(IBinaryWriter stream, RecordWriteContext activeCell)
    {
        if (titleRecord != null)
        {
            titleRecord.WriteTo(stream, activeCell, 0);
        }

        if (seriesRecord != null)
        {
            seriesRecord.WriteTo(stream, activeCell, 0);
        }

        if (gridRecord != null)
        {
            gridRecord.WriteTo(stream, activeCell, 0);
        }

        if (formatRecord != null)
        {
            formatRecord.WriteTo(stream, activeCell, 0);
        }
    }

    internal void WriteBasic(IBinaryWriter stream, RecordWriteContext activeCell)
    {
        if (titleRecord != null)
        {
            titleRecord.WriteTo(stream, activeCell, 0);
        }

        if (formatRecord != null)
        {
            formatRecord.WriteTo(stream, activeCell, 0);
        }
    }

    internal void WriteLegend(IBinaryWriter stream, RecordWriteContext activeCell)
    {
        if (legendRecord != null)
        {
            legendRecord.WriteTo(stream, activeCell, 0);
        }
    }


}
}
