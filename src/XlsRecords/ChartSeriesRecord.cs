/*
 * Builds, reads and updates a chart series record (id 0x1003) and its child records. The three
 * series formulas are FormulaRecord2 children, told apart by options 0 (title), 1 (data) and 2
 * (categories). CreateSeries makes a new record with those children and evaluates them to fill the
 * header words. ToChartSeries walks the children into a ChartSeries, optionally reading formula
 * text, evaluated values and per-point options. UpdateSeriesRecords writes a ChartSeries back into
 * the children. The static helpers turn frame and data-point records into plot-area and option
 * objects.
 */
using System;


using System.Text;

using FlexCel.Core;
using System.Drawing;
using System.IO;

using FlexCel.XlsAdapter;



namespace XlsRecords
{
    /// <summary>
    /// Data holds 12 bytes, and the setters below write words into it through SetWord at positions
    /// 0, 2, 4, 6 and 8.
    /// </summary>
    internal class ChartSeriesRecord : EncodedRecord
    {
        internal ChartSeriesRecord(int anId, Byte[] someData) : base(anId, someData) {}

        internal static ChartSeriesRecord CreateSeries(XlsFile xls, ChartSeries series, int sheetIndex, RecordContext context)
        {
            ChartSeriesRecord ret = new ChartSeriesRecord(0x1003, new Byte[12]);
            // Called before any Add so that childRecords exists.
            ret.CreateChildRecords(context);

            // Children are added in a fixed order: a 0x1033 record, then the title, data and
            // category formulas, an optional 0x1045 index, and finally 0x1034.
            ret.childRecords.Add(new SharedFormulaRecord2(0x1033, new Byte[0]));

            //Title
            ret.childRecords.Add(FormulaRecord2.Create(xls, 0, series.TitleDefinition, context));

            //Data
            FormulaRecord2 data = FormulaRecord2.Create(xls, 1, series.DataDefinition, context);
            ret.childRecords.Add(data);

            //Categories
            FormulaRecord2 cat = FormulaRecord2.Create(xls, 2, series.CategoriesDefinition, context);
            ret.childRecords.Add(cat);
            
            // Only indices 1 through 65534 are stored, so 0 or a larger value leaves no 0x1045
            // child for ToChartSeries to read.
            if (series.ChartOptionsIndex > 0 && series.ChartOptionsIndex < 65535)
                ret.childRecords.Add(new EncodedRecord(0x1045, BitConverter.GetBytes((UInt16)series.ChartOptionsIndex)));

            ret.childRecords.Add(new ArrayFormulaRecord2(0x1034, new Byte[0]));

            string[] formats;
            // Both formulas are evaluated only after all children are added, with the child list
            // passed to GetValues; the formats output is overwritten and not used here.
            Object[] xValues = cat.GetValues(cat.resultType, xls, sheetIndex, ret.ChildRecords, false, out formats);

            Object[] yValues = data.GetValues(data.resultType, xls, sheetIndex, ret.ChildRecords, false, out formats);

            // The kind is numeric only when categories exist and every value is a Double. For
            // example {1.0, 2.5} gives 1, {1.0, "a"} gives 3, and null categories give 3. An empty
            // array counts as numeric.
            bool numeric = xValues != null;
            if (xValues != null)
                foreach (Object o in xValues)
                    if (!(o is Double))
                    {
                        numeric = false;
                        break;
                    }

            ret.SetDataKind(numeric? 1 : 3); //1 = numeric xy,  3 = Categorical.

            ret.SetGroupIndex(1);
            // Each count falls back to 0 when its formula yields no values.
            ret.SetCategoryCount(xValues == null ? 0 : xValues.Length);
            ret.SetValueCount(yValues == null ? 0 : yValues.Length);
            ret.SetLayoutFlags(1);

            return ret;

        }


        #region Getters and Setters

        internal void SetDataKind(int value)
        {
            SetWord(0, value);
        }


        internal void SetGroupIndex(int value)
        {
            SetWord(2, value);
        }

        internal void SetCategoryCount(int value)
        {
            SetWord(4, value);
        }

        internal void SetValueCount(int value)
        {
            SetWord(6, value);
        }

        internal void SetLayoutFlags(int value)
        {
            SetWord(8, value);
        }



        #endregion

        #region public methods

        /// <summary>
        /// Reads the plot area from the FrameRecord that directly follows the SpacerRecord child
        /// found by IndexOfChild. Returns null when there is no spacer or when the next child is
        /// not a FrameRecord.
        /// </summary>
        internal static TChartPlotArea GetPlotArea(ObjectAnchorRecord record)
        {
            int index = record.IndexOfChild<SpacerRecord>();
            // index >= Count - 1 rules out a spacer in the last position, because no record
            // follows it.
            if (index < 0 || index >= record.ChildRecords.Count -1)
                return null;
            FrameRecord l = record.ChildRecords[index + 1] as FrameRecord;
            if (l == null)
                return null;

            return new TChartPlotArea(l.GetFrame());
        }

        /// <summary>
        /// Fills a ChartSeriesOptions, which starts with every group null, from the children of a
        /// data-point record, one group per child id. Unlisted ids, including 0x1008, are skipped.
        /// A later child with the same id replaces the group set by an earlier one, except 0x1066,
        /// where only the first is used.
        /// </summary>
        internal static ChartSeriesOptions BuildSeriesOptions(DataPointRecord record)
        {
            if (record == null)
                return null;

            ChartSeriesOptions options = new ChartSeriesOptions(record.PointNumber, null, null, null, null, null);

            if (record.ChildRecords == null)
                return options;

            for (int i = 0; i < record.ChildRecords.Count; i++)
            {
                EncodedRecord b = record.ChildRecords[i] as EncodedRecord;
                if (b == null) continue;
                switch (b.Id)
                {
                    case 0x1008:
                        continue;
                    default:
                        continue;

                    case 0x1007:
                        LineFormatRecord lf = b as LineFormatRecord;
                        // Colors are converted from BGR order with FromBgr, and bit 0 of LineFlags
                        // becomes the boolean argument.
                        options.LineOptions = new ChartSeriesLineOptions(
                            RecordWithChildren.FromBgr(lf.LineColor), lf.LineStyle, (TChartLineWeight)lf.LineWeight,  (lf.LineFlags & 0x01) != 0);
                        continue;

                    case 0x100A:
                        AreaFormatRecord af = b as AreaFormatRecord;
                        // Bits 0 and 1 of ForegroundIndex become the two flags; for example 3 sets
                        // both, and 2 sets only the second.
                        options.FillOptions = new ChartSeriesFillOptions(
                            RecordWithChildren.FromBgr(af.ForeColor), RecordWithChildren.FromBgr(af.BackColor), (TChartPatternStyle)af.Pattern, (af.ForegroundIndex & 0x1) != 0, (af.ForegroundIndex & 0x2) != 0);
                        continue;

                    case 0x100B:
                        CategoryRecord pf = b as CategoryRecord;
                        options.PieOptions = new ChartSeriesPieOptions(pf.LevelCount);
                        continue;

                    case 0x1009:
                        MarkerRecord mf = b as MarkerRecord;
                        // MarkerFlags bits 0x1, 0x10 and 0x20 map, in that order, to the three
                        // boolean arguments.
                        options.MarkerOptions = new ChartSeriesMarkerOptions(
                            RecordWithChildren.FromBgr(mf.BorderColor), RecordWithChildren.FromBgr(mf.FillColor), (TChartMarkerType)mf.MarkerType,
                            (mf.MarkerFlags & 0x1) != 0, (mf.MarkerFlags & 0x10) != 0, (mf.MarkerFlags & 0x20) != 0, mf.MarkerSize);
                        continue;

                    case 0x105D:
                        ValueCountRecord lo = b as ValueCountRecord;
                        // ValueCount is read as a bit set: 0x1, 0x2 and 0x4 each give one flag.
                        // For example 5 sets the first and third flags.
                        options.MiscOptions = new ChartSeriesMiscOptions((lo.ValueCount & 0x1) != 0, (lo.ValueCount & 0x2) != 0, (lo.ValueCount & 0x4) != 0);
                        continue;

                    case 0x1066:
                        if (options.ExtraOptions == null)
                        {
                            //Don't read more than one extrarecord, even if two are provided.
                            ShapeOptionsRecord shapeOptions = b as ShapeOptionsRecord;
                            // BuildShapeOptions is given the whole child list and the index just
                            // past this record.
                            options.ExtraOptions = shapeOptions.BuildShapeOptions(record.ChildRecords, i + 1);
                        }
                        continue;

                }
            }

            return options;
        }

        /// <summary>
        /// Reads the children into a new ChartSeries. readFormat controls whether the formula texts
        /// are filled in, and readData whether the formulas are evaluated into values and formats.
        /// readChartOptions controls whether point options and legend entries are collected. With
        /// no children an empty series is returned.
        /// </summary>
        internal ChartSeries ToChartSeries(XlsFile xls, ChartFormatting rec, int sheetIndex, bool readFormat, bool readData, bool readChartOptions, double majVersion)
        {
            ChartSeries ret = new ChartSeries();
            if (childRecords == null) return ret;

            // Passed by ref to both the data and the category evaluation, so whatever GetValues
            // sets while reading one is seen by the one read later in child order.
            bool firstValueArray = true;

            for (int i = 0; i < childRecords.Count; i++)
            {
                RecordWithChildren b = childRecords[i] as RecordWithChildren;
                if (b == null) continue;

                switch (b.Id)
                {
                    default:
                        continue;

                    case 0x1044:
                        continue;

                    case 0x1045:
                        ret.ChartOptionsIndex = ByteBufferHelper.ReadUInt16(b.Data, 0);
                        continue;

                    case 0x1006:
                        DataPointRecord sd = b as DataPointRecord;
                        // Only a record with point number -1 sets SeriesIndex and SeriesNumber.
                        // Every 0x1006 record, that one included, goes into Options when
                        // readChartOptions is true.
                        if (sd.PointNumber == -1)
                        {
                            ret.SeriesIndex = sd.SeriesIndex;
                            ret.SeriesNumber = sd.SeriesNumber;
                        }
                        if (!readChartOptions)
                            continue;

                        ret.Options.Add(BuildSeriesOptions(sd));
                        continue;

                    case 0x1043:
                        // break, not continue, leaves the switch so that 0x1043 records reach the
                        // legend-entry code below. Every other case continues the loop.
                        break;

                    case 0x1051:
                        FormulaRecord2 fv = b as FormulaRecord2;
                        if (fv == null) continue;

                        switch (fv.options)
                        {
                            case 0: //Title
                                if (readFormat) ret.TitleDefinition = fv.GetDisplayText(rec);
                                if (!readData) continue;

                                string[] formats;
                                Object[] val = fv.GetValues(fv.resultType, xls, sheetIndex, childRecords, true, out formats);
                                if (val == null || val.Length <= 0) continue;
                                // Title values are joined with single spaces, each formatted with
                                // the format at the same position. A missing format falls back to
                                // an empty format string.
                                StringBuilder sb = new StringBuilder();
                                for (int l = 0; l < val.Length; l++)
                                {
                                    if (l > 0) sb.Append(" ");
                                    Color c = ColorFactory.Empty;
                                    string format = formats == null || l >= formats.Length ? String.Empty : formats[l];
                                    sb.Append(TFlxNumberFormat.FormatValue(val[l], format, ref c, xls));
                                }
                                ret.TitleValue = sb.ToString();
                                continue;


                            case 1: //Y Value
                                if (readFormat) ret.DataDefinition = fv.GetDisplayText(rec);
                                if (!readData) continue;

                                string[] dataFormats;
                                // Unlike the title, data and categories keep the raw value arrays
                                // and their formats; the extra flag is false for Y values and true
                                // for X values.
                                ret.DataValues = fv.GetValues(fv.resultType, xls, sheetIndex, childRecords, true, out dataFormats, false, ref firstValueArray);
                                ret.DataFormats = dataFormats;

                                continue;


                            case 2: //X Value
                                if (readFormat) ret.CategoriesDefinition = fv.GetDisplayText(rec);
                                if (!readData) continue;

                                string[] categoriesFormats;
                                ret.CategoriesValues = fv.GetValues(fv.resultType, xls, sheetIndex, childRecords, true, out categoriesFormats, true, ref firstValueArray);
                                ret.CategoriesFormats = categoriesFormats;
                                continue;

                            default:
                                continue;
                        }

                }

                // Reached only by 0x1043 records; EntryIndex is the key for the legend options.
                LegendEntryRecord entry = b as LegendEntryRecord;
                if (readChartOptions)
                    ret.LegendOptions.Add(entry.EntryIndex, entry.BuildLegendEntry(xls.InternalWorkbook(), majVersion));
            }

            return ret;

        }

        /// <summary>
        /// Writes a ChartSeries back into the children. An existing 0x1045 index and the three
        /// formulas are updated in place. Each formula kind that is not found is appended at the
        /// end. Other children are left as they are, and a missing 0x1045 record is not added.
        /// </summary>
        internal void UpdateSeriesRecords(ExcelFile xls, ChartSeries series, RecordContext context)
        {
            if (childRecords == null)
                CreateChildRecords(context);

            bool foundTitle = false;
            bool foundYValues = false;
            bool foundXValues = false;

            // If two formulas share an options value, both receive the same new formula, whatever
            // the walk order.
            for (int i = childRecords.Count - 1; i >= 0; i--)
            {
                RecordWithChildren b = childRecords[i] as RecordWithChildren;
                if (b == null) continue;

                switch (b.Id)
                {
                    case 0x1045: //Chart object index
                        ByteBufferHelper.WriteUInt16(b.Data, 0, series.ChartOptionsIndex);
                        continue;

                    case 0x1051:
                        FormulaRecord2 fv = childRecords[i] as FormulaRecord2;
                        if (fv == null) continue;

                        switch (fv.options)
                        {
                            case 0: //Title
                                fv.SetFormula(xls, series.TitleDefinition, context);
                                foundTitle = true;
                                continue;

                            case 1: //Y Value
                                fv.SetFormula(xls, series.DataDefinition, context);
                                foundYValues = true;
                                continue;

                            case 2: //X Value
                                fv.SetFormula(xls, series.CategoriesDefinition, context);
                                foundXValues = true;
                                continue;
                        }
                        // Formulas with any other options value drop out of the inner switch here
                        // and are left unchanged.
                        break;
                }
            }

            if (!foundTitle) childRecords.Add(FormulaRecord2.Create(xls, 0, series.TitleDefinition, context));
            if (!foundYValues) childRecords.Add(FormulaRecord2.Create(xls, 1, series.DataDefinition, context));
            if (!foundXValues) childRecords.Add(FormulaRecord2.Create(xls, 2, series.CategoriesDefinition, context));
        }

        #endregion

    }

}
