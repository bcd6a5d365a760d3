/*
 * Binds a report tag made of a dataset name, a separator and a field name to a report section's
 * record source, and reads the current record's field when the cell is filled. Create splits the
 * tag with SplitDataSetTag, then looks for the section along the chain reached through
 * GetNextSection. For the row-count field it also looks among direct children with
 * FindChildDataSet. It may create a child section and attach it to the current section. Special
 * field names choose captions, row count, row position or the whole dataset. Apply reads the
 * stored column, shifted by the context's RecordOffset when it is not negative.
 */
using System;
using FlexCel.Core;
using FlexCel.Report;

namespace App.Reporting.Values
{
    internal class DataSetCellValue : CellValueBase
    {
        private ReportSection dataSet;
        /// <summary>
        /// Index into the record source; -1 and -2 are the markers Create uses for the row-count
        /// and row-position fields and are passed to GetValue unchanged.
        /// </summary>
        private int column;

        private DataSetCellValue(string tag, TOneCellValue next, ReportSection dataSet, int column, int sectionIndex, TValueType valueType)
            : base(tag, valueType, sectionIndex)
        {
            this.dataSet = dataSet;
            this.column = column;
        }

        /// <summary>
        /// Looks one level deep only: returns the first child with a record source whose report tag
        /// matches name, ignoring case under the current culture, or null when section, its child
        /// list or any match is missing.
        /// </summary>
        internal static ReportSection FindChildDataSet(ReportSection section, string name)
        {
            if (section == null || section.GetChildren() == null)
            {
                return null;
            }
            for (int i = 0; i < section.GetChildren().Count; i++)
            {
                ReportSection child = section.GetChildren()[i];
                if (child != null && child.GetRecordSource() != null && string.Equals(child.GetReportTag(), name, StringComparison.CurrentCultureIgnoreCase))
                {
                    return child;
                }
            }
            return null;
        }

        /// <summary>
        /// Splits at the first DbSeparator, then splits what follows at the first ParamDelim; for
        /// example name, separator, field, delimiter, args gives the name, the field and a rest
        /// holding args. Rest is cut from the rich tag, so formatting is kept.
        /// </summary>
        internal static void SplitDataSetTag(TRichString tag, out string dataSetName, out string fieldName, out TRichString rest, bool allowNoSeparator)
        {
            string text = tag.ToString();
            int separator = text.IndexOf(ReportTag.DbSeparator);
            if (separator < 0)
            {
                // With no separator the whole text becomes the dataset name and both outputs are
                // null, unless the caller requires a separator.
                if (!allowNoSeparator)
                {
                    FlxMessages.ThrowException((FlxErr)36, text);
                }
                dataSetName = text;
                fieldName = null;
                rest = null;
                return;
            }
            dataSetName = text.Substring(0, separator);
            string field = text.Substring(separator + 1);
            int delimiter = field.IndexOf(ReportTag.ParamDelim);
            fieldName = delimiter < 0 ? field : field.Substring(0, delimiter);
            // The delimiter index is relative to the field text, which starts at separator + 1, so
            // a further + 1 skips the delimiter itself.
            rest = delimiter < 0 ? null : tag.Substring(separator + 1 + delimiter + 1);
        }

        internal static CellValueBase Create(ExcelFile workbook, ReportContext context, int position, TOneCellValue next, TRichString tag, ReportSection section, int sectionIndex, FlexCelReport report, bool createMissing)
        {
            string tagText = tag.ToString();
            string dataSetName, fieldName;
            TRichString rest;
            // Passing false makes a tag without a separator raise an error here.
            SplitDataSetTag(tag, out dataSetName, out fieldName, out rest, false);
            // The captions field returns before any section lookup, so it needs no record source.
            if (string.Equals(fieldName, ReportTag.StrFullDsCaptions, StringComparison.InvariantCultureIgnoreCase))
            {
                return new DataSetCaptionsValue(tagText, next, dataSetName, sectionIndex, report);
            }
            // If no section in the chain carries the dataset name, target ends as null.
            ReportSection target = section;
            while (target != null && !string.Equals(target.GetReportTag(), dataSetName, StringComparison.CurrentCultureIgnoreCase))
            {
                target = target.GetNextSection();
            }
            // A row count needs a record source, so this branch falls back to a direct child and
            // then builds a new child section over a fresh cursor with a one-cell range and a
            // dynamic window.
            if (string.Equals(fieldName, ReportTag.StrRowCountColumn, StringComparison.InvariantCultureIgnoreCase))
            {
                if (target == null || target.GetRecordSource() == null)
                {
                    target = FindChildDataSet(section, dataSetName);
                }
                if (target == null || target.GetRecordSource() == null)
                {
                    DataSetSource source = report.GetDataSource(dataSetName, tagText);
                    target = new ReportSection(source.CreateCursor(section, report.Relations, report.ExtraRelations), section, new TXlsCellRange(1, 1, 1, 1), dataSetName, WindowOption.Dynamic, false, dataSetName, false);
                    section.GetChildren().Add(target);
                }
                return new DataSetCellValue(tagText, next, target, -1, sectionIndex, TValueType.DataSet);
            }
            // For ordinary fields a missing section is created only when createMissing is set;
            // otherwise the checks below decide.
            if (target == null || target.GetRecordSource() == null)
            {
                if (createMissing)
                {
                    DataSetSource source = report.GetDataSource(dataSetName, tagText);
                    target = new ReportSection(source.CreateCursor(section, report.Relations, report.ExtraRelations), section, new TXlsCellRange(1, 1, 1, 1), dataSetName, WindowOption.Dynamic, false, dataSetName, false);
                    section.GetChildren().Add(target);
                }
            }
            bool isRowPos = string.Equals(fieldName, ReportTag.StrRowPosColumn, StringComparison.InvariantCultureIgnoreCase);
            bool isFullDs = string.Equals(fieldName, ReportTag.StrFullDs, StringComparison.InvariantCultureIgnoreCase);
            // Stays -1 without a record source; a negative result from GetColumnIndex means the
            // field was not found.
            int columnIndex = -1;
            if (target != null && target.GetRecordSource() != null)
            {
                columnIndex = target.GetRecordSource().GetColumnIndex(fieldName);
            }
            // && binds tighter than ||, so this reads: no section, or no record source, or an
            // unknown column that is neither the row-position nor the full-dataset field.
            if (target == null || target.GetRecordSource() == null || columnIndex < 0 && !isRowPos && !isFullDs)
            {
                // Without trailing parameters each failure raises its own error: no section, no
                // record source, or a field unknown to the named source.
                if (rest == null)
                {
                    if (target == null)
                    {
                        FlxMessages.ThrowException((FlxErr)47, dataSetName, tagText);
                    }
                    if (target.GetRecordSource() == null)
                    {
                        FlxMessages.ThrowException((FlxErr)37, tagText);
                    }
                    FlxMessages.ThrowException((FlxErr)34, fieldName, target.GetRecordSource().Name);
                }
                // With trailing parameters the text after the delimiter is parsed as its own
                // argument, evaluated against target and wrapped in an ExternalCellValue;
                // ParseArgument advances position by reference.
                return new ExternalCellValue(tagText, next, ReportTagParser.GetCellValue(ReportTagParser.ParseArgument(workbook, rest, ref position), workbook, context, position, target, report), sectionIndex);
            }
            if (isRowPos)
            {
                return new DataSetCellValue(tagText, next, target, -2, sectionIndex, TValueType.DataSet);
            }
            if (isFullDs)
            {
                // Column 0 plus RecordOffset is the first column read for a full dataset.
                return new DataSetCellValue(tagText, next, target, 0, sectionIndex, TValueType.FullDataSet);
            }
            return new DataSetCellValue(tagText, next, target, columnIndex, sectionIndex, TValueType.DataSet);
        }

        protected override void Apply(int row, int col, int rowOffset, int colOffset, EvaluationContext context)
        {
            // For example, column 3 with RecordOffset 2 reads index 5, while -1 and -2 stay as
            // they are.
            int index = column < 0 ? column : column + context.RecordOffset;
            object value = dataSet.GetRecordSource().GetValue(index);
            string text = value as string;
            // Carriage returns become spaces, so "a\r\nb" becomes "a \nb"; values that are not
            // strings pass through.
            if (text != null && text.IndexOf('\r') >= 0)
            {
                value = text.Replace('\r', ' ');
            }
            if (ValueKind == TValueType.FullDataSet)
            {
                // Only a full dataset reports the record source's column count to the context.
                context.FullDataSetColumns = dataSet.GetRecordSource().ColumnCount;
            }
            context.Value = value;
            context.ValueType = ValueKind;
        }

        internal override ReportSection GetDataSet()
        {
            return dataSet;
        }
    }
}
