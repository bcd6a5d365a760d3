/*
 * Pairs a result format from BOReports with its own Id and a SortOrder, all set once by the
 * constructor; nothing in this type reads or orders by SortOrder.
 */
using System;
using System.Data.SqlClient;
using System.Xml.XPath;
using Veldabex.Common;
using log4net;
using Resources = Veldabex.Generic.Resources;

namespace Veldabex.BizObjects
{
    #region ExcelReport

    [Serializable, System.Runtime.InteropServices.ComVisible(true)]
    public class ReportResultFormat
    {
        public Guid Id { get; set; }

        public BOReports.ResultFormat ResultFormat { get; set; }

        public int SortOrder { get; set; }

        /// <summary>
        /// Takes every value at creation, since there is no parameterless constructor.
        /// </summary>
        public ReportResultFormat(Guid id, BOReports.ResultFormat resultFormat, int sortOrder)
        {
            Id = id;

            ResultFormat = resultFormat;

            SortOrder = sortOrder;
        }
    }

    #endregion
}
