/*
 * Builds an Excel workbook that lists, for each selected user, a block of qualification summary
 * values and a table of the credit-point items counted in that user's period. The constructor
 * fixes the filter texts, builds the ordered list of labelled user fields and opens the workbook.
 * Export then writes a title and the filter rows, and for each user loads the items, refills the
 * shared field list and writes both blocks. Every write goes through one Exporter at the row held
 * in _printRow, so the sheet layout depends on the order of the calls. The field objects are
 * reused for every user and are overwritten or cleared before each user is written.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Web.UI;
using System.Web;
using Veldabex.BizObjects;
using Veldabex.Core.Enums;
using Veldabex.DataAccess;
using Veldabex.Export;
using WELRODOR.Utils;
using WELRODOR.Utils.DateFormatting;
using static Veldabex.BizObjects.BOCreditPoints;

namespace Export.EducationTimes
{
    /// <summary>
    /// The constructor starts the workbook and Export finishes it, so one instance produces one
    /// workbook.
    /// </summary>
    public class UserEducationTimeExport
    {
        #region Member 

        /// <summary>
        /// Resource key whose localized text is used as a .NET DateTime format string for
        /// timestamps such as the export time and the precalculation time.
        /// </summary>
        private const string DATETIMEFORMAT = "AdminTool.DateTimePicker.ServerDateFormat";
        /// <summary>
        /// Resource key whose localized text formats the date-only qualification start and end
        /// shown per user.
        /// </summary>
        private const string DATEFORMAT = "AdminTool.DateTimePicker.ShortDateFormat";

        /// <summary>
        /// Ordered label/value rows printed above each user's item table. It is built once in the
        /// constructor, and its Value properties are rewritten for every user by
        /// RetrieveProvideExportUserData.
        /// </summary>
        private List<ExportKeyValuePair> _userValues;
        /// <summary>
        /// Maps item-table column keys to caption resource keys for ExportUserItems. The "eduTime"
        /// entry captions the educationTimeString column.
        /// </summary>
        private readonly Dictionary<string, string> _itemCaptions = new Dictionary<string, string>
        {
            {"title", "AdminTool.Stats.AdminCreditPointStatisticUser.Title"},
            {"itemType", "AdminTool.Stats.AdminCreditPointStatisticUser.ItemType"},
            {"startDate", "AdminTool.Stats.AdminCreditPointStatisticUser.StartDate"},
            {"endDate", "AdminTool.Stats.AdminCreditPointStatisticUser.EndDate"},
            {"eduTime", "AdminTool.Stats.AdminCreditPointStatisticUser.EducationTime"},
            {"exported", "AdminTool.Stats.AdminCreditPointStatisticUser.Exported"},
            {"acknowledged", "AdminTool.Stats.AdminCreditPointStatisticUser.Acknowledged"},

        };

        private Exporter _exporter;
        private readonly List<UserExportData> _values;
        private readonly QualificationDTO _qualification;
        private readonly AppUser _appUser;
        private readonly FilterSettings _filters;
        /// <summary>
        /// Next worksheet row, shared by every write method. Some writes use the value and then
        /// increment it, others increment it first, and the gaps between blocks come from that mix.
        /// </summary>
        private int _printRow = 2;

        #endregion

        #region Properties

        public FilterSettings Filters { get { return _filters; } }

        #endregion

        #region Constructor 

        /// <summary>
        /// Only the qualification-derived filter texts are set here. OrgUnitsText, TargetGroupsText
        /// and EducationTimeExportingValue keep their defaults unless they are set through Filters
        /// before Export runs.
        /// </summary>
        public UserEducationTimeExport(HttpContext context, Page page, string pageTitle, QualificationDTO qualificationDTO, AppUser appUser, List<UserExportData> usersForExport)
        {
            _appUser = appUser;

            _filters = new FilterSettings(appUser.ResourceString)
            {
                QualificationText = qualificationDTO.Title,
                QualificationPeriodeText = qualificationDTO.PeriodeTitle,
                TransitionYear = qualificationDTO.IncludeTransitionYear,
            };
            _qualification = qualificationDTO;
            // The list is copied, so adding or removing users in the caller's list afterwards does
            // not change who is exported. The UserExportData objects themselves are still shared.
            _values = new List<UserExportData>(usersForExport);


            _userValues = new List<ExportKeyValuePair>();
            // The order of the returned list is the order in which the user fields are printed.
            RetrieveExportUserColumns(_appUser, qualificationDTO.MultiYearPeriode, qualificationDTO.PreCalculationTime).ForEach(c => _userValues.Add(c));


            _exporter = new Exporter(context, page, _appUser);
            // The workbook file name is the page title with ".xlsx" appended.
            _exporter.InitExportToXLS($"{pageTitle}.xlsx");
        }
        #endregion

        #region Methods 

        /// <summary>
        /// Worked layout: the title goes to row 2, leaving the counter at 3. If two filter texts
        /// are set, they go to rows 4 and 5. The counter then moves to 6, so the first user's first
        /// field lands on row 7.
        /// </summary>
        public string Export()
        {
            _exporter.ExportKeyValuePairToXls(_printRow++, 1, _appUser.ResourceString("AdminTool.Stats.AdminCreditPointStatisticUser.Export.Title"), "");
            ExportFilters();
            _printRow++;
            foreach (var userExport in _values)
            {
                // Both the item table and the field values must be prepared for this user before
                // ExportSingleUser, which prints whatever _userValues currently holds.
                DataTable itemsTable = RetrieveUserQualificationItems(userExport.UserId, userExport.StartDate, userExport.EndDate, _qualification.Id, _qualification.IncludeTransitionYear);
                RetrieveProvideExportUserData(userExport);

                ExportSingleUser(itemsTable);

                // Moves past the end of the previous user's block so the next user starts after a
                // gap.
                _printRow += 2;
            }

            return _exporter.FinishExportToXLS();
        }

        private void ExportSingleUser(DataTable itemsTable)
        {
            foreach (var userValuePair in _userValues)
            {
                // Resolves the label through the resource lookup and appends a colon only when it
                // is missing, so "User" becomes "User:" and "User:" is left unchanged.
                var key = userValuePair.ToString(_appUser.ResourceString);

                if (!key.EndsWith(":"))
                {
                    key = key + ":";
                }
                _exporter.ExportKeyValuePairToXls(++_printRow, 1, key, userValuePair.Value);
            }

            // Reshapes the table in place, dropping columns and adding the export and
            // acknowledgement columns, so it must run before the table is written.
            ExportUserItems(itemsTable);

            // Example: with 9 fields written from row 7, the counter is at 15. It becomes 17, the
            // table starts at row 17, and with 3 item rows the counter ends at 20.
            _printRow += 2;
            if (itemsTable.Rows.Count > 0)
            {
                _exporter.ExportDataTableToXLS(_printRow, 1, itemsTable);
            }
            else
            {
                _exporter.ExportKeyValuePairToXls(_printRow, 1, _appUser.ResourceString("AdminTool.Stats.AdminCreditPointStatisticUser.NoItems"), "");
            }
            // Only the item row count is added. When there are no items, the counter stays on the
            // row of the "no items" message.
            _printRow = _printRow + itemsTable.Rows.Count;
        }

        /// <summary>
        /// Each filter gets a row only when it has text, or a value in the case of TransitionYear.
        /// The counter is incremented before each write, so the rows follow on directly from one
        /// another.
        /// </summary>
        private void ExportFilters()
        {
            if (!string.IsNullOrEmpty(Filters.OrgUnitsText))
            {
                _exporter.ExportKeyValuePairToXls(++_printRow, 1, $"{_appUser.ResourceString("AdminTool.General.Caption.User.OrganisationalUnit")}:", Filters.OrgUnitsText);
            }

            if (!string.IsNullOrEmpty(Filters.TargetGroupsText))
            {
                _exporter.ExportKeyValuePairToXls(++_printRow, 1, $"{_appUser.ResourceString("AdminThemeEdit.LabelTargetGroups")}:", Filters.TargetGroupsText);
            }

            if (!string.IsNullOrEmpty(Filters.QualificationText))
            {
                _exporter.ExportKeyValuePairToXls(++_printRow, 1, $"{_appUser.ResourceString("AdminQualificationItems.Qualification")}:", Filters.QualificationText);
            }

            if (!string.IsNullOrEmpty(Filters.QualificationPeriodeText))
            {
                _exporter.ExportKeyValuePairToXls(++_printRow, 1, $"{_appUser.ResourceString("LearnerDesktop.Stats.History.PeriodSelection")}:", Filters.QualificationPeriodeText);
            }

            // A null TransitionYear omits the row. True or false is shown as the localized Yes or
            // No.
            if (Filters.TransitionYear.HasValue)
            {
                _exporter.ExportKeyValuePairToXls(++_printRow, 1, $"{_appUser.ResourceString("AdminTool.Stats.AdminCreditPointStatisticUser.CheckBoxWithTransitionYear")}:", Filters.TransitionYear.Value ? _appUser.ResourceString("General.Yes") : _appUser.ResourceString("General.No"));
            }
            // This text is empty while the filter is All, so the default filter produces no row.
            if (!string.IsNullOrEmpty(Filters.EducationTimeExportingText))
            {
                _exporter.ExportKeyValuePairToXls(++_printRow, 1, $"{_appUser.ResourceString("AdminTool.Stats.AdminCreditPointStatisticUser.Exportfilter")}:", Filters.EducationTimeExportingText);
            }
        }

        /// <summary>
        /// Loads the user's credit-point items for the period and adds display columns for type,
        /// duration and dates. It returns a new table sorted newest first.
        /// </summary>
        private DataTable RetrieveUserQualificationItems(int userId, DateTime? start, DateTime? end, Guid qualificationId, bool? includeTransitionYear)
        {
            // With the transition year included, the window starts one year earlier, so a start of
            // 1 January in year N becomes 1 January of year N-1. A null start is left unchanged.
            if (includeTransitionYear.HasValue && includeTransitionYear.Value && start.HasValue)
            {
                start = start.Value.AddYears(-1);
            }

            // Retrieve entries and headers from database
            Type enumType = typeof(ExportFilterEnum);
            // The enum filter is converted to an int, with 0 when the conversion fails, and then
            // parsed back into ExportFilterEnum from its numeric string.
            int parsedInt = CommonHelper.GetInt(_filters.EducationTimeExportingValue, 0);
            ExportFilterEnum welrodorFilter = (ExportFilterEnum)Enum.Parse(enumType, parsedInt.ToString());

            // GetUsersCreditPoints is BOCreditPoints' static method, reached through the using
            // static directive.
            DataTable creditPoints = GetUsersCreditPoints(userId, start, end, qualificationId, true, welrodorFilter);

            // Adapt results in table
            if (!creditPoints.Columns.Contains("itemType"))
            {
                creditPoints.Columns.Add("itemType", typeof(string));
            }

            if (!creditPoints.Columns.Contains("educationTimeString"))
            {
                creditPoints.Columns.Add("educationTimeString", typeof(string));
            }

            if (!creditPoints.Columns.Contains("startDateString"))
            {
                creditPoints.Columns.Add("startDateString");
            }

            if (!creditPoints.Columns.Contains("endDateString"))
            {
                creditPoints.Columns.Add("endDateString");
            }

            foreach (DataRow usercredit in creditPoints.Rows)
            {
                // The localized type name is looked up from the raw Type value, and external items
                // overwrite it below.
                usercredit["itemType"] = _appUser.ResourceString($"AdminTool.AdminModuleDesigner.ModuleItemTypes.{usercredit["Type"].ToString()}");

                // The isExternal column is optional; when it is missing or not a true value, the
                // item is treated as internal. External items get an external type caption and a
                // localized suffix in parentheses on their title.
                if (creditPoints.Columns.Contains("isExternal") && CommonHelper.GetBool(usercredit["isExternal"], false))
                {
                    var itemType = BOItems.ParseItemType(usercredit["Type"].ToString());
                    usercredit["itemType"] = _appUser.ResourceString($"AdminTool.General.ItemTypes.External.{itemType.ToString()}");
                    usercredit["title"] = $"{usercredit["title"]} ({_appUser.ResourceString("AdminTool.Stats.AdminCreditPointStatisticUser.Additional")})";
                }

                usercredit["educationTimeString"] = CommonHelper.GetDurationString(usercredit["educationTime"], true);

                // When the mandator setting is on, the time of day is cut from non-null dates.
                // This happens before the display strings below are built, so those strings
                // reflect the trimmed value.
                if (_appUser.Mandator.RemoveTimeFromDatesInEducationHistory)
                {
                    if (creditPoints.Columns.Contains("startDate") && usercredit["startDate"] != DBNull.Value)
                    {
                        usercredit["startDate"] = CommonHelper.GetDate(usercredit["startDate"]).Value.Date;
                    }
                    if (creditPoints.Columns.Contains("endDate") && usercredit["endDate"] != DBNull.Value)
                    {
                        usercredit["endDate"] = CommonHelper.GetDate(usercredit["endDate"]).Value.Date;
                    }
                }

                usercredit["startDateString"] = DateRangeFormatter.FormatDateRange(usercredit["startDate"], null, null);
                usercredit["endDateString"] = DateRangeFormatter.FormatDateRange(usercredit["endDate"], null, null);
            }

            // Sort order is latest start first, then latest end, then item_id ascending, then
            // latest created. It relies on all four columns being present. ToTable copies the rows
            // in view order into a new table.
            creditPoints.DefaultView.Sort = "startDate DESC, endDate DESC, item_id ASC, created DESC";
            return creditPoints.DefaultView.ToTable();
        }

        /// <summary>
        /// A leading ":" on a Key marks it as a resource key for ExportKeyValuePair.ToString. The
        /// list has 9 entries, or 10 when the period spans several years.
        /// </summary>
        private List<ExportKeyValuePair> RetrieveExportUserColumns(AppUser appUser, bool multiYearPeriode, DateTime? preCalculatedText)
        {
            var infoList = new List<ExportKeyValuePair>
            {
                new ExportKeyValuePair(ExportKeyValuePair.Identifiers.Fullname) { Key = ":AdminTool.Stats.User" },
                new ExportKeyValuePair(ExportKeyValuePair.Identifiers.Username) { Key = ":AdminTool.General.Caption.User.LoginName" },
                new ExportKeyValuePair(ExportKeyValuePair.Identifiers.RegisterId) { Key = ":AdminTool.Teilnehmer.Label.GutBeratenID" },
                new ExportKeyValuePair(ExportKeyValuePair.Identifiers.DateTime) { Key = ":AdminTool.Stats.AdminCreditPointStatisticUser.Date" },
                new ExportKeyValuePair(ExportKeyValuePair.Identifiers.EducationTimeActualValue) { Key = ":AdminTool.Stats.AdminCreditPointStatisticUser.ActualEducationTime" }
            };

            // The precalculated entry exists only for multi-year periods and sits between the
            // actual and nominal values.
            if (multiYearPeriode)
            {
                string placeHolderTextKey = ":AdminTool.Stats.AdminCreditPointStatisticUser.MissingPrecalculationDate";
                string placeHolderValue = string.Empty;
                // Without a precalculation date, the "missing date" text is used with an empty
                // placeholder. With a date, the date is formatted and later fills the {0} of the
                // resource text.
                if (preCalculatedText != null)
                {
                    placeHolderTextKey = ":AdminTool.Stats.AdminCreditPointStatisticUser.EducationTimePrecalculated";
                    placeHolderValue = preCalculatedText.Value.ToString(appUser.ResourceString(DATETIMEFORMAT));
                }
                infoList.Add(new ExportKeyValuePair(ExportKeyValuePair.Identifiers.EducationTimePreCalculatedValue) { Key = placeHolderTextKey, Placeholders = new object[] { placeHolderValue } });
            }

            infoList.Add(new ExportKeyValuePair(ExportKeyValuePair.Identifiers.EducationTimeNominalValue) { Key = ":AdminTool.Stats.AdminCreditPointStatisticUser.NominalValueCurrentYearDetail" });
            infoList.AddRange(new List<ExportKeyValuePair>
            {
                new ExportKeyValuePair(ExportKeyValuePair.Identifiers.Status) { Key = ":AdminTool.Stats.AdminCreditPointStatisticUser.Status" },
                new ExportKeyValuePair(ExportKeyValuePair.Identifiers.QualificationStartDate) { Key = ":AdminTool.Stats.AdminCreditPointStatisticUser.StartDateDetails" },
                new ExportKeyValuePair(ExportKeyValuePair.Identifiers.QualificationEndDate) { Key = ":AdminTool.Stats.AdminCreditPointStatisticUser.EndDateDetails" }
            });
            return infoList;
        }

        /// <summary>
        /// Fills the shared field list for one user. Identity and export-time fields are always
        /// overwritten, and qualification fields are cleared and then set only when detail rows
        /// exist.
        /// </summary>
        private void RetrieveProvideExportUserData(UserExportData value)
        {
            bool userFilter = true;
            var user = AppUser.Get(value.UserId, userFilter);

            // Each identifier occurs once in the list, so SingleOrDefault finds it. A duplicate
            // would make SingleOrDefault throw InvalidOperationException.
            var keyValue = _userValues.SingleOrDefault(a => a.Id == ExportKeyValuePair.Identifiers.Fullname);
            if (keyValue != null)
            {
                keyValue.Value = $"{user.Lastname}, {user.Surname}";
            }

            keyValue = _userValues.SingleOrDefault(a => a.Id == ExportKeyValuePair.Identifiers.Username);
            if (keyValue != null)
            {
                // Requires a backslash in LogonName and shows the segment after the first one, so
                // "ORG\login1" prints as "login1".
                keyValue.Value = user.LogonName.Split('\\')[1];
            }

            keyValue = _userValues.SingleOrDefault(a => a.Id == ExportKeyValuePair.Identifiers.RegisterId);
            if (keyValue != null)
            {
                keyValue.Value = user.RegisterNumber;
            }

            keyValue = _userValues.SingleOrDefault(a => a.Id == ExportKeyValuePair.Identifiers.DateTime);
            if (keyValue != null)
            {
                // Uses the database clock rather than the web server's, formatted with the
                // localized timestamp format.
                keyValue.Value = Database.GetDatabaseTime().ToString(_appUser.ResourceString(DATETIMEFORMAT));
            }

            // Requires non-null StartDate and EndDate, since .Value on an empty nullable throws
            // InvalidOperationException.
            var dt = BOQualifications.GetUserQualificationDetails(value.UserId, _qualification.Id, value.StartDate.Value, value.EndDate.Value);

            // Relies on enum declaration order: every identifier from EducationTimeActualValue
            // onward is cleared, so a previous user's values never carry over when this user has
            // no detail rows.
            foreach (var userValue in _userValues.Where(a => a.Id >= ExportKeyValuePair.Identifiers.EducationTimeActualValue))
            {
                userValue.Value = null;
            }

            if (dt.Rows.Count > 0)
            {
                // The transition-year setting picks which actual-time column is read, and a
                // missing or non-numeric value counts as 0.
                int actualValue = _qualification.IncludeTransitionYear != null && _qualification.IncludeTransitionYear.Value ? CommonHelper.GetInt(dt.Rows[0]["actualTimeWithTransitionalYear"], 0) : CommonHelper.GetInt(dt.Rows[0]["actualTime"], 0);

                keyValue = _userValues.SingleOrDefault(a => a.Id == ExportKeyValuePair.Identifiers.EducationTimeActualValue);
                if (keyValue != null)
                {
                    keyValue.Value = CommonHelper.GetDurationString(actualValue, true);
                }

                keyValue = _userValues.SingleOrDefault(a => a.Id == ExportKeyValuePair.Identifiers.EducationTimeNominalValue);
                if (keyValue != null)
                {
                    keyValue.Value = CommonHelper.GetDurationString(_qualification.MinimumEducationTime, true);
                }

                keyValue = _userValues.SingleOrDefault(a => a.Id == ExportKeyValuePair.Identifiers.QualificationStartDate);
                if (keyValue != null)
                {
                    keyValue.Value = value.StartDate.Value.ToString(_appUser.ResourceString(DATEFORMAT));
                }

                keyValue = _userValues.SingleOrDefault(a => a.Id == ExportKeyValuePair.Identifiers.QualificationEndDate);
                if (keyValue != null)
                {
                    // One day is subtracted so the stored end is shown as the last included day;
                    // an end on the first of a month prints as the last day of the month before.
                    keyValue.Value = value.EndDate.Value.AddDays(-1).ToString(_appUser.ResourceString(DATEFORMAT));
                }

                keyValue = _userValues.SingleOrDefault(a => a.Id == ExportKeyValuePair.Identifiers.Status);
                if (keyValue != null)
                {
                    var value0 = _appUser.ResourceString("AdminTool.Stats.AdminCreditPointExport.StatusGrey");
                    // Status codes 1, 2 and 3 map to green, yellow and red, and any other result
                    // falls back to grey.
                    switch (BOQualifications.CalculateUserQualificationStatus(value.StartDate.Value, _qualification.PeriodeDuration, actualValue, _qualification.MinimumEducationTime, _appUser))
                    {
                        case 1:
                            value0 = _appUser.ResourceString("AdminTool.Stats.AdminCreditPointExport.StatusGreen");
                            break;
                        case 2:
                            value0 = _appUser.ResourceString("AdminTool.Stats.AdminCreditPointExport.StatusYellow");
                            break;
                        case 3:
                            value0 = _appUser.ResourceString("AdminTool.Stats.AdminCreditPointExport.StatusRed");
                            break;
                        default:
                            value0 = _appUser.ResourceString("AdminTool.Stats.AdminCreditPointExport.StatusGrey");
                            break;
                    }


                    keyValue.Value = value0;
                }

                var tst = _appUser.ResourceStringWithSeparator("AdminTool.Stats.AdminCreditPointStatisticUser.EducationTimePrecalculated");
                var txt = _qualification.PreCalculationTime != null
                    ? _qualification.PreCalculationTime.Value.ToString(_appUser.ResourceString(DATETIMEFORMAT))
                    : _appUser.ResourceString("AdminTool.Stats.AdminCreditPointStatisticUser.MissingPrecalculationDate");

                var value1 = string.Format(tst, txt);

                keyValue = _userValues.SingleOrDefault(a => a.Id == ExportKeyValuePair.Identifiers.EducationTimePreCalculatedValue);
                // Filled only for users with a quota and only when the entry exists, that is for
                // multi-year periods. A database null becomes an empty string, and otherwise the
                // value stays null from the reset above.
                if (keyValue != null && value.HasQuota)
                {
                    keyValue.Value = dt.Rows[0]["actualTimePrecalculated"] != DBNull.Value ? CommonHelper.GetDurationString(dt.Rows[0]["actualTimePrecalculated"], true) : string.Empty;
                }
            }
        }

        /// <summary>
        /// Prepares an item table for output: it keeps only the display columns, adds export and
        /// acknowledgement columns filled from exchanger details, orders and captions them, and
        /// finally drops the id.
        /// </summary>
        private void ExportUserItems(DataTable table)
        {
            //delete unnecessary columns
            int i = table.Columns.Count - 1;
            var columnsToKeep = new List<string>
            {
                "title",
                "itemType",
                "startDate",
                "endDate",
                "educationTimeString",
                "id"
            };

            // Walks from the last column to the first, so RemoveAt never shifts a column that has
            // not been checked yet.
            while (i >= 0)
            {
                if (!columnsToKeep.Contains(table.Columns[i].ColumnName))
                {
                    table.Columns.RemoveAt(i);
                }
                i--;
            }


            if (!table.Columns.Contains("exported"))
            {
                table.Columns.Add("exported", typeof(string));
            }

            if (!table.Columns.Contains("acknowledged"))
            {
                table.Columns.Add("acknowledged", typeof(string));
            }

            // The ordinals are set in ascending order, which leaves these seven columns first, in
            // this order. All seven columns must exist at this point.
            table.Columns["title"].SetOrdinal(0);
            table.Columns["itemType"].SetOrdinal(1);
            table.Columns["startDate"].SetOrdinal(2);
            table.Columns["endDate"].SetOrdinal(3);
            table.Columns["educationTimeString"].SetOrdinal(4);
            table.Columns["exported"].SetOrdinal(5);
            table.Columns["acknowledged"].SetOrdinal(6);

            // The captions are localized here, while the ColumnName values stay as internal keys.
            table.Columns["title"].Caption = _appUser.ResourceString(_itemCaptions["title"]);
            table.Columns["itemType"].Caption = _appUser.ResourceString(_itemCaptions["itemType"]);
            table.Columns["startDate"].Caption = _appUser.ResourceString(_itemCaptions["startDate"]);
            table.Columns["endDate"].Caption = _appUser.ResourceString(_itemCaptions["endDate"]);
            table.Columns["educationTimeString"].Caption = _appUser.ResourceString(_itemCaptions["eduTime"]);
            table.Columns["exported"].Caption = _appUser.ResourceString(_itemCaptions["exported"]);
            table.Columns["acknowledged"].Caption = _appUser.ResourceString(_itemCaptions["acknowledged"]);

            if (table != null && table.Rows.Count > 0)
            {
                foreach (DataRow datarow in table.Rows)
                {
                    // The text stays "-" for items without an id or without matching exchanger
                    // rows.
                    string fullExportMessageString = "-";
                    string acknowledgeMessageString = "-";

                    // A missing or unparsable id becomes Guid.Empty and skips the exchanger
                    // lookup.
                    Guid educationTimeId = CommonHelper.GetGuid(datarow["id"], Guid.Empty);

                    if (educationTimeId != Guid.Empty)
                    {
                        ScoreExportData sedto = RetreiveEducationTimeExchangerDetails(educationTimeId, _qualification.Id);

                        if (sedto != null)
                        {
                            if (sedto.Exports != null && sedto.Exports.Rows.Count > 0)
                            {
                                foreach (DataRow row in sedto.Exports.Rows)
                                {
                                    // With createdBy B, created C and exchangerCodeKey K, this
                                    // yields "B, C (K)". Several rows are joined with "\n\r".
                                    var messageString = $"{string.Format("{1} ({0})", row["exchangerCodeKey"].ToString(), string.Format("{1}, {0}", row["created"], row["createdBy"]))}";
                                    if (!string.IsNullOrEmpty(fullExportMessageString))
                                    {
                                        fullExportMessageString += "\n\r";
                                    }

                                    fullExportMessageString += $"{messageString}";
                                }
                            }

                            if (sedto.Exports != null && sedto.Acknowledge.Rows.Count > 0)
                            {
                                foreach (DataRow row in sedto.Acknowledge.Rows)
                                {
                                    // Yields "date, by. Info: info (code)" from the
                                    // acknowledgement fields of each row.
                                    var messageString = $"{string.Format("{1} ({0})", row["exchangerCodeKey"].ToString(), $"{row["acknowledgementDate"]}, {row["acknowledgementBy"]}. Info: {row["acknowledgementInfo"]}")}";
                                    if (!string.IsNullOrEmpty(acknowledgeMessageString))
                                    {
                                        acknowledgeMessageString += "\n\r";
                                    }

                                    acknowledgeMessageString += $"{messageString}";
                                }
                            }
                        }
                    }

                    if (!string.IsNullOrEmpty(fullExportMessageString))
                    {
                        datarow["exported"] = fullExportMessageString;
                    }

                    if (!string.IsNullOrEmpty(acknowledgeMessageString))
                    {
                        datarow["acknowledged"] = acknowledgeMessageString;
                    }

                }
            }

            // The id was needed only for the lookups above, so it is dropped before the table is
            // written.
            table.Columns.Remove("id");
        }

        /// <summary>
        /// Splits the score-export rows into rows with a created value, which are exports, and rows
        /// with an acknowledgementDate, which are acknowledgements. One row can appear in both.
        /// </summary>
        private ScoreExportData RetreiveEducationTimeExchangerDetails(Guid educationTimeId, Guid qualificationId)
        {
            var ds = BOCreditPoints.GetScoreExportInfo(educationTimeId, qualificationId);

            var sedto = new ScoreExportData();

            DataRow[] filteredRows = ds.Select($"{"created"} is not null");
            // CopyToDataTable throws on an empty sequence, so an empty clone with the same schema
            // is used when no rows match.
            sedto.Exports = (filteredRows.Length > 0) ? filteredRows.CopyToDataTable<DataRow>() : ds.Clone();

            filteredRows = ds.Select($"{"acknowledgementDate"} is not null");
            sedto.Acknowledge = (filteredRows.Length > 0) ? filteredRows.CopyToDataTable<DataRow>() : ds.Clone();

            return sedto;
        }
        #endregion

        #region classes

        public class QualificationDTO
        {

            public Guid Id { get; set; }

            public string Title { get; set; }
            /// <summary>
            /// Passed to the status calculation together with the actual and minimum times.
            /// </summary>
            public int PeriodeDuration { get; set; }

            public string PeriodeTitle { get; set; }

            /// <summary>
            /// Used both as the nominal value shown per user and as the target in the status
            /// calculation.
            /// </summary>
            public int MinimumEducationTime { get; set; }

            public bool MultiYearPeriode { get; set; }

            /// <summary>
            /// Null and false both leave the item window and the actual-time column unchanged. Only
            /// a true value widens the window and switches columns.
            /// </summary>
            public bool? IncludeTransitionYear { get; set; }

            public DateTime? PreCalculationTime { get; set; }
        }

        /// <summary>
        /// Filter values printed at the top of the sheet. EducationTimeExportingValue also selects
        /// the item filter used when loading credit points.
        /// </summary>
        public class FilterSettings
        {
            private readonly Func<string, string> _resourceBundle;
            internal FilterSettings(Func<string, string> resourceBundle)
            {
                // All is the default, which loads every item and prints no filter row.
                EducationTimeExportingValue = ExportFilterEnum.All;
                _resourceBundle = resourceBundle;
            }

            public string OrgUnitsText { get; set; }

            public string TargetGroupsText { get; set; }

            public string QualificationText { get; internal set; }

            public string QualificationPeriodeText { get; internal set; }

            /// <summary>
            /// Built from the enum member name, so each non-All value needs a matching resource
            /// key. It is empty when there is no resource lookup or when the value is All.
            /// </summary>
            public string EducationTimeExportingText
            {
                get
                {
                    string text = string.Empty;
                    if (_resourceBundle != null && EducationTimeExportingValue != ExportFilterEnum.All)
                    {
                        text = _resourceBundle($"AdminTool.Stats.AdminCreditPointStatisticUser.{EducationTimeExportingValue.ToString()}");
                    }
                    return text;
                }
            }

            public bool? TransitionYear { get; internal set; }

            public ExportFilterEnum EducationTimeExportingValue { get; set; }
        }

        /// <summary>
        /// One labelled user field: Id says which value to fill in, Key holds the label or resource
        /// key, and Value holds the text for the current user.
        /// </summary>
        private class ExportKeyValuePair
        {
            /// <summary>
            /// Declaration order matters: RetrieveProvideExportUserData clears every member from
            /// EducationTimeActualValue onward.
            /// </summary>
            public enum Identifiers
            {
                Fullname,
                Username,
                RegisterId,
                DateTime,
                EducationTimeActualValue,
                EducationTimeNominalValue,
                EducationTimePreCalculatedValue,
                Status,
                QualificationStartDate,
                QualificationEndDate
            }

            internal ExportKeyValuePair(Identifiers identifier)
            {
                Id = identifier;
            }

            public object[] Placeholders { get; set; }

            public string Key { get; set; }

            public string Value { get; set; }

            public Identifiers Id { get; private set; }

            /// <summary>
            /// A Key starting with ":" is resolved as a resource key with the colon stripped and
            /// formatted with Placeholders. Any other Key is returned literally. Null Placeholders
            /// are replaced with one empty string, so a {0} in the resource text becomes empty.
            /// </summary>
            public string ToString(Func<string, string> resourceBundle)
            {
                var value = Key;

                if (Placeholders == null)
                {
                    Placeholders = new object[] { string.Empty };
                }

                if (value.StartsWith(":"))
                {
                    value = string.Format(resourceBundle(Key.Substring(1)), Placeholders);
                }
                return value;
            }
        }
        #endregion
    }

    /// <summary>
    /// One user to export and the period bounds to use. The end date is treated as exclusive when
    /// printed.
    /// </summary>
    public class UserExportData
    {
        public int UserId { get; set; }
        /// <summary>
        /// Although nullable, both dates must be set, because the per-user details read .Value.
        /// </summary>
        public DateTime? StartDate { get; set; }
        public DateTime? EndDate { get; set; }
        /// <summary>
        /// Controls whether the precalculated education time is shown for this user.
        /// </summary>
        public bool HasQuota { get; set; }
    }
}
