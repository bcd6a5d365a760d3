/*
 * Builds an Excel workbook of training events for one week or one month and sends it to the
 * current ASP.NET response as an .xlsx download. Export creates a one-sheet FlexCel file, writes a
 * header row, then places each event as a stack of text cells under the column of every day it
 * covers, and finally streams the file out. The array nextEmptyCellsInColumns holds the next free
 * row for each weekday column and is read and advanced by every writer. Because of that shared
 * state, the header, the week date rows and the events must be written in the order the export
 * methods call them.
 */
using FlexCel.Core;
using FlexCel.XlsAdapter;
using log4net;
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Web;
using Veldabex.BizObjects;
using WELRODOR.Utils;

namespace Veldabex.Export
{
    public class CalendarExcelExporter
    {
        private AppUser _appUser;
        private DataTable _trainings;
        private DateTime _dateStart;
        private DateTime _dateEnd;
        private ViewType _viewType;
        private Guid? _trainingTitleId;

        private XlsFile _xlsFile;
        private GregorianCalendar _cal = new GregorianCalendar();
        /// <summary>
        /// One next-free-row pointer per weekday, with index 0 for Monday through index 6 for
        /// Sunday. Rows 1 and 2 are kept for the header and, in month view, the first week's date
        /// row, so writing starts at row 3.
        /// </summary>
        private int[] nextEmptyCellsInColumns = new int[] { 3, 3, 3, 3, 3, 3, 3 };
        private static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        ///	Class constructor
        /// </summary>
        public CalendarExcelExporter(AppUser appUser, DataTable trainings, DateTime start, DateTime end, int viewType, Guid? trainingTitleId = null)
        {
            _appUser = appUser;
            _trainings = trainings;
            // An int matching neither WeekView nor MonthView makes Export skip both branches and
            // download a sheet with no content.
            _viewType = (ViewType)viewType;
            // Month view exports the month that contains start+6 days, and _dateEnd is the 1st of
            // the month after the one containing start+37 days, used as an exclusive bound. For
            // example, a start on the 28th of a 30-day month gives start+6 as the 4th of the next
            // month, so that next month is exported.
            _dateStart = _viewType == ViewType.MonthView ? new DateTime(start.AddDays(6).Year, start.AddDays(6).Month, 1, 0, 0, 0) : start;
            _dateEnd = _viewType == ViewType.MonthView ? new DateTime(start.AddDays(37).Year, start.AddDays(37).Month, 1, 0, 0, 0) : end;
            _trainingTitleId = trainingTitleId;
        }

        public void Export()
        {
            try
            {
                //Create a new Excel object
                _xlsFile = new ExcelFileHandler().XlsFile;
                _xlsFile.NewFile(1);

                //Create the sheets needed.
                int maxSheets = 1;
                if (maxSheets > 1)
                {
                    //Will copy the first sheet. Creating more sheets is easier than creating blank ones
                    _xlsFile.InsertAndCopySheets(0, maxSheets, 1);
                }

                //Active the first sheet
                _xlsFile.ActiveSheet = maxSheets;
                // FlexCel sheet indexes are 1-based, so with one sheet this clears and targets the
                // only sheet.
                _xlsFile.ClearSheet();

                //Export stuff
                if (_viewType == ViewType.WeekView)
                {
                    ExportWeekly();
                }
                else if (_viewType == ViewType.MonthView)
                {
                    ExportMonthly();
                }

                // The download only happens after the view export finished without an exception.
                DownloadFile();
            }
            catch (Exception ex)
            {
                // Failures are logged and rethrown unchanged, for example a non-numeric
                // releasedSeatCount or a missing HTTP context, so the caller still sees them.
                log.Error("Export to excel failed.", ex);
                throw;
            }
        }

        private void ExportWeekly()
        {
            // The week number uses the FirstFourDayWeek rule with Monday as first day, paired with
            // the calendar year of _dateStart.
            _xlsFile.SheetName = string.Format("KW {0}, {1}", _cal.GetWeekOfYear(_dateStart, CalendarWeekRule.FirstFourDayWeek, DayOfWeek.Monday), _dateStart.Year);
            FillHeaderForWeeklyExport();

            var events = SelectEventsForExport(_dateStart, _dateEnd);
            // Events arrive sorted by start hour, so earlier events stack higher in each day
            // column.
            for (int i = 0; i < events.Count; i++)
            {
                ExportTrainingEventWeekly(events[i]);
            }
        }

        private void ExportMonthly()
        {
            var start = _dateStart;
            bool isFirstWeek = true;

            _xlsFile.SheetName = string.Format("{0} {1}", CultureInfo.CurrentCulture.DateTimeFormat.GetMonthName(_dateStart.Month), _dateStart.Year);
            FillHeaderForMonthlyExport();
            // Widens column 1, which holds only the week numbers.
            _xlsFile.SetColWidth(1, 1000);

            // One pass per calendar week; _dateEnd is the 1st of the following month, so the last
            // partial week is still included.
            while (start < _dateEnd)
            {
                AddRowWithDates(start, isFirstWeek);

                // Sunday maps to 7, so the week runs Monday=1 to Sunday=7, and going back day-1
                // days lands on Monday; a Wednesday (3) goes back two days.
                var day = start.DayOfWeek == DayOfWeek.Sunday ? 7 : (int)start.DayOfWeek; //Max value order for this day of the week
                var mondayDateForCurrentWeek = start.AddDays(-day + 1); //Monday date for the selected day

                List<DataRow> events = SelectEventsForExport(mondayDateForCurrentWeek, mondayDateForCurrentWeek.AddDays(6));
                for (int i = 0; i < events.Count; i++)
                {
                    ExportTrainingEventForCurrentWeekInMonth(events[i], mondayDateForCurrentWeek);
                }

                // Moves every column to the lowest used row, so the next week's date row starts
                // below the tallest day column of this week.
                var maxIndex = nextEmptyCellsInColumns.Max();
                for (int i = 0; i < nextEmptyCellsInColumns.Length; i++)
                {
                    nextEmptyCellsInColumns[i] = maxIndex;
                }

                isFirstWeek = false;
                // From the second pass on, start is always a Monday.
                start = mondayDateForCurrentWeek.AddDays(7);
            }
        }

        //Must be called for every week in selected month
        private void AddRowWithDates(DateTime start, bool isFirstWeek)
        {
            var dfi = new DateTimeFormatInfo();
            var cellRow = 2;
            var day = start.DayOfWeek == DayOfWeek.Sunday ? 7 : (int)start.DayOfWeek;
            var mondayDateForCurrentWeek = start.AddDays(-day + 1);

            // The first week's date row goes in row 2 directly below the header; later weeks go
            // below the content already written.
            if (!isFirstWeek)
            {
                AddAnEmptyRowIfNeeded();
                cellRow = nextEmptyCellsInColumns.Max();
            }

            _xlsFile.SetCellValue(cellRow, 1, _cal.GetWeekOfYear(mondayDateForCurrentWeek, CalendarWeekRule.FirstFourDayWeek, DayOfWeek.Monday).ToString());

            //Add the first row of the current week
            for (int i = 0; i < 7; i++)
            {
                // Skips weekdays before start, which in the first week are days of the previous
                // month.
                if (mondayDateForCurrentWeek.AddDays(i) >= start)
                {
                    // In later weeks start is a Monday, so this leaves days that roll into the
                    // next month blank. For example, with a 30-day month and Monday the 28th, it
                    // writes 28, 29 and 30, while i=3 gives 31 and is skipped.
                    if (start.Day == 1 || mondayDateForCurrentWeek.Day + i <= DateTime.DaysInMonth(start.Year, start.Month))
                    {
                        _xlsFile.SetCellValue(cellRow, i + 2, mondayDateForCurrentWeek.AddDays(i).Day.ToString());
                        _xlsFile.AutofitCol(i + 2);
                    }
                }
            }

            // Events of this week go directly under its date row.
            for (int i = 0; i < nextEmptyCellsInColumns.Length; i++)
            {
                nextEmptyCellsInColumns[i] = cellRow + 1;
            }
        }

        private void AddAnEmptyRowIfNeeded()
        {
            var maxIndex = nextEmptyCellsInColumns.Max();
            // Column 1 holds only week numbers, so a value here means the previous week added no
            // event rows. In that case every pointer moves down one row to keep a blank spacer row
            // between weeks.
            var lastCell = _xlsFile.GetCellValue(maxIndex - 1, 1);

            if (lastCell != null)
            {
                for (int i = 0; i < nextEmptyCellsInColumns.Length; i++)
                {
                    nextEmptyCellsInColumns[i]++;
                }
            }
        }

        private List<DataRow> SelectEventsForExport(DateTime start, DateTime end)
        {
            // Keeps events that start in the range, end in it, or span all of it, so a multi-day
            // event appears in every week it touches. Sorting uses only the hour of the start.
            return _trainings.AsEnumerable().Where(t => (CommonHelper.GetDate(t["startDate"]).Value >= start && CommonHelper.GetDate(t["startDate"]).Value <= end) || (CommonHelper.GetDate(t["endDate"]).Value >= start && CommonHelper.GetDate(t["endDate"]).Value <= end) || (CommonHelper.GetDate(t["startDate"]).Value <= start && CommonHelper.GetDate(t["endDate"]).Value >= end)).OrderBy(t => CommonHelper.GetDate(t["startDate"]).Value.Hour).ToList();
        }

        private void FillHeaderForWeeklyExport()
        {
            var start = _dateStart;
            var dfi = new DateTimeFormatInfo();
            TFlxFormat fmt = _xlsFile.GetDefaultFormat;
            fmt.Borders.Bottom.Style = TFlxBorderStyle.Thin;
            fmt.Font.Style = TFlxFontStyles.Bold;

            for (int i = 1; i <= 7; i++)
            {
                // Column i is labeled with weekday (i%7): 1 is Monday and 7 wraps to 0, Sunday.
                // The date comes from _dateStart plus i-1 days, so the labels match the event
                // columns only when _dateStart is a Monday.
                _xlsFile.SetCellValue(1, i, string.Format("{0} {1}. {2}", _appUser.ResourceString(string.Format("AdminTargetGroupAssignmentOptions.{0}", (DayOfWeek)(i % 7))), start.Day, _appUser.ResourceString(string.Format("monthAbr{0}", start.Month))));
                _xlsFile.SetCellFormat(1, i, _xlsFile.AddFormat(fmt));
                _xlsFile.AutofitCol(i);
                start = start.AddDays(1);
            }
        }

        private void FillHeaderForMonthlyExport()
        {
            TFlxFormat fmt = _xlsFile.GetDefaultFormat;
            fmt.Borders.Bottom.Style = TFlxBorderStyle.Thin;
            fmt.Font.Style = TFlxFontStyles.Bold;

            _xlsFile.SetCellValue(1, 1, "KW");
            _xlsFile.SetCellFormat(1, 1, _xlsFile.AddFormat(fmt));
            // Columns 2 to 8 hold Monday to Sunday; (i-1)%7 gives 1 to 6 for Monday to Saturday,
            // and 7 wraps to 0 for Sunday.
            for (int i = (int)DayOfWeek.Monday + 1; i <= 8; i++)
            {
                _xlsFile.SetCellValue(1, i, _appUser.ResourceString(string.Format("AdminTargetGroupAssignmentOptions.{0}", (DayOfWeek)((i - 1) % 7))));
                _xlsFile.SetCellFormat(1, i, _xlsFile.AddFormat(fmt));
                _xlsFile.AutofitCol(i);
            }
        }

        private void ExportTrainingEventWeekly(DataRow eventData)
        {
            var start = CommonHelper.GetDate(eventData["startDate"]).Value;
            var end = CommonHelper.GetDate(eventData["endDate"]).Value;

            // Clamps to the exported week, so earlier days of a longer event are not drawn.
            start = start > _dateStart ? start : _dateStart;
            // DateTime.Today.TimeOfDay is midnight, so an event ending exactly at midnight does
            // not occupy the following day; Monday 00:00 to Wednesday 00:00 fills Monday and
            // Tuesday.
            if (end.TimeOfDay == DateTime.Today.TimeOfDay)
                end = end.AddDays(-1);
            // Caps the end at the last tick of the seventh day.
            end = end < _dateStart.AddDays(7) ? end : _dateStart.AddDays(7).AddTicks(-1);

            var format = PrepareFormat(eventData);
            var eventCells = CreateEventCells(eventData);
            var isCancelled = CommonHelper.GetBool(eventData["isCancelled"], false);

            // Each step keeps the start's time of day and writes one stack of cells per covered
            // day.
            while (start <= end)
            {
                ExportEventCells(start, eventCells, format, isCancelled);
                start = start.AddDays(1);
            }
        }

        private void ExportTrainingEventForCurrentWeekInMonth(DataRow eventData, DateTime weekStart)
        {
            var start = CommonHelper.GetDate(eventData["startDate"]).Value;
            // Clamps the start first to the month start and then to this week's Monday, so days
            // before the month and earlier weeks are skipped.
            start = start < _dateStart ? _dateStart : start;
            start = start < weekStart ? weekStart : start;

            var end = CommonHelper.GetDate(eventData["endDate"]).Value;
            // The Sunday of the start's week, with the same time of day, bounds the loop to the
            // current week row.
            var weekEnd = start.DayOfWeek == DayOfWeek.Sunday ? start : start.AddDays(7 - (int)start.DayOfWeek);

            if (end.TimeOfDay == DateTime.Today.TimeOfDay)
                end = end.AddDays(-1);
            var format = PrepareFormat(eventData);
            var eventCells = CreateEventCells(eventData);
            var isCancelled = CommonHelper.GetBool(eventData["isCancelled"], false);

            while (start <= end && start <= weekEnd && start <= _dateEnd)
            {
                ExportEventCells(start, eventCells, format, isCancelled);
                start = start.AddDays(1);
            }
        }

        private TFlxFormat PrepareFormat(DataRow eventData)
        {
            TFlxFormat format = _xlsFile.GetDefaultFormat;
            format.FillPattern.Pattern = TFlxPatternStyle.Solid;
            format.Font.Color = System.Drawing.Color.White;

            // An empty calendarColor falls back to SkyBlue fill.
            if (!string.IsNullOrEmpty(eventData["calendarColor"].ToString()))
                format.FillPattern.FgColor = CommonHelper.GetColor(eventData["calendarColor"]);
            else
                format.FillPattern.FgColor = System.Drawing.Color.SkyBlue;

            format.Font.Style = TFlxFontStyles.StrikeOut; //Change for Trainings calendar

            return format;
        }

        private List<string> CreateEventCells(DataRow eventData)
        {
            var eventCells = new List<string>();
            // The title, when present, becomes the first cell, which ExportEventCells strikes out
            // for cancelled events.
            if (!string.IsNullOrEmpty(eventData["title"].ToString()))
                eventCells.Add(eventData["title"].ToString());

            eventCells.Add(string.Format("{0}: {1}", _appUser.ResourceString("AdminTool.General.TimespanStart"), CommonHelper.GetDate(eventData["startDate"]).Value));
            eventCells.Add(string.Format("{0}: {1}", _appUser.ResourceString("AdminTool.General.TimespanEnd"), CommonHelper.GetDate(eventData["endDate"]).Value));

            if (!string.IsNullOrEmpty(eventData["organizerTitle"].ToString()))
                eventCells.Add(string.Format("{0}: {1}", _appUser.ResourceString("AdminTool.Inhalt.Trainings.AdminTrainingEventInfo.Label.Organizer"), eventData["organizerTitle"].ToString()));

            if (!string.IsNullOrEmpty(eventData["trainerNames"].ToString()))
                eventCells.Add(string.Format("{0}: {1}", _appUser.ResourceString("AdminTool.Inhalt.Trainings.AdminTrainingEventInfo.Label.Trainer"), eventData["trainerNames"].ToString()));

            if (!string.IsNullOrEmpty(eventData["location"].ToString()))
                eventCells.Add(string.Format("{0}: {1}", _appUser.ResourceString("AdminTool.Inhalt.Trainings.AdminTrainingEventInfo.Label.Location"), eventData["location"].ToString()));

            // A non-empty value that is not an integer makes int.Parse throw.
            if (!string.IsNullOrEmpty(eventData["releasedSeatCount"].ToString()) && int.Parse(eventData["releasedSeatCount"].ToString()) > 0)
                eventCells.Add(string.Format("{0}: {1}", _appUser.ResourceString("AdminTool.Inhalt.Trainings.AdminTrainingEvents.Label.AvailableSeats"), eventData["releasedSeatCount"].ToString()));

            return eventCells;
        }

        private void ExportEventCells(DateTime date, List<string> eventCells, TFlxFormat format, bool isCancelled)
        {
            // In month view, column 1 is the week number, so days start at column 2 instead of 1.
            var firstIndex = _viewType == ViewType.MonthView ? (int)DayOfWeek.Tuesday : (int)DayOfWeek.Monday;
            // Column is weekday number plus offset, and day - firstIndex is the array index; a
            // Wednesday in month view gives 3+2-1=4, so column 4 and index 2.
            var day = (date.DayOfWeek == DayOfWeek.Sunday ? 7 : (int)date.DayOfWeek) + firstIndex - 1; //Column of this day of the week

            foreach (var cellText in eventCells)
            {
                // Only cells whose text equals the first cell get strikeout, and only when the
                // event is cancelled; all others are reset to no strikeout.
                if (isCancelled && cellText == eventCells[0])
                {
                    format.Font.Style = TFlxFontStyles.StrikeOut;
                }
                else
                    format.Font.Style = TFlxFontStyles.None;

                _xlsFile.SetCellValue(nextEmptyCellsInColumns[day - firstIndex], day, cellText);
                _xlsFile.AutofitCol(day);
                _xlsFile.SetCellFormat(nextEmptyCellsInColumns[day - firstIndex], day, _xlsFile.AddFormat(format));

                nextEmptyCellsInColumns[day - firstIndex]++;
            }

            // Applies the cell's visible format to the row below the last text and then skips that
            // row, leaving one spacer row between stacked events.
            TFlxFormat ellipsisFormat = _xlsFile.GetCellVisibleFormatDef(nextEmptyCellsInColumns[day - firstIndex], day);
            _xlsFile.SetCellFormat(nextEmptyCellsInColumns[day - firstIndex], day, _xlsFile.AddFormat(ellipsisFormat));
            nextEmptyCellsInColumns[day - firstIndex]++;
        }

        private void DownloadFile()
        {
            string attachment;
            // The start is written with a fixed month-day-year pattern and the end with the
            // current culture's short date. Slashes and dots are then replaced to keep the
            // filename usable.
            attachment = _appUser.ResourceString("AdminURLs.TrainingCalendar.Title") + "_" + _dateStart.Date.ToString("MM/dd/yyyy") + "_" + _dateEnd.Date.ToString("d");
            attachment = attachment.Replace("/", "-").Replace(".", "-") + ".xlsx";
            string ct = @"application/vnd.xlsx";
            string content = @"attachment; filename=" + attachment;

            //Save output into a stream
            MemoryStream stream = new MemoryStream();
            // The whole workbook is built in memory before anything is written to the response.
            _xlsFile.Save(stream, TFileFormats.Xlsx);

            // Requires a current ASP.NET request; HttpContext.Current is null outside one.
            HttpResponse Response = HttpContext.Current.Response;
            HttpRequest Request = HttpContext.Current.Request;

            Response.Clear();
            Response.Charset = "";
            Response.AddHeader("Content-Disposition", content);
            // Content-Length is the byte count of the saved workbook.
            Response.AddHeader("Content-Length", stream.ToArray().Length.ToString());

            Response.ContentType = ct;
            stream.WriteTo(Response.OutputStream);

            // Ends the request, so nothing further is written to the response after the file.
            Response.End();
        }
    }
}
