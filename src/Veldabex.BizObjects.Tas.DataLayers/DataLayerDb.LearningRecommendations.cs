/*
 * Turns a user's recommended tests into learner-desktop tiles. GetLearningRecommendations supplies
 * a DataTable, and each row becomes one TileData in row order. Each tile gets a link to the test's
 * info page from LinkerFactory, a status badge with a localized tooltip, and one date pictogram.
 * All visible text comes through the resourceString callback, so the caller decides the
 * localization.
 */
using BizObjects.ConvenienceLibrary.Core;
using log4net;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Security.Cryptography;
using System.Text.Json;
using System.Web;
using WELRODOR.Utils.DateFormatting;
using Veldabex.Apps.ApplicationSettings.Tas;
using Veldabex.Apps.Web.UI.Shared;
using Veldabex.BizObjects.Linker;
using Veldabex.BizObjects.ReportCenter;
using Veldabex.BizObjects.RetryPolicy;
using Veldabex.Core.Enums;
using Veldabex.Core.Lti;
using Veldabex.Core.MessageBus;
using Veldabex.DataAccess;
using Veldabex.DataAccess.StoredProcedures;
using Veldabex.DataAccess.StoredProcedures.Enums;
using Veldabex.DataAccess.StoredProcedures.Enums.Tas;
using Veldabex.DataAccess.StoredProcedures.SourceData;
using Veldabex.MessageBus.EventData.Tas;
using Veldabex.Web.ResourceGetter;
using Veldabex.Web.UI.ViewModel.DTO.React;
using Veldabex.Web.UI.ViewModels;
using Veldabex.Web.ViewModel.DTO.React;
using Veldabex.Web.ViewModel.DTO.React.Enums;
using WELRODOR.Reports.Materialize.ValueObjects;
using WELRODOR.Utils;
using static WELRODOR.Utils.Arguments;
using WELRODOR.Utils.CsvDao;
using WELRODOR.Utils.ServiceReference;
using Veldabex.Web.UI.ViewModel.DTO.React.VO;
using Veldabex.BizObjects.Linker.Domain.Interfaces;
using static Veldabex.BizObjects.ReportCenter.ActionMessageGenerator;

namespace Veldabex.BizObjects.Tas.DataLayers
{
    public partial class DataLayerDb : DataLayer
    {

        /// <summary>
        /// Returns an empty list when the query yields no rows; resourceString is called with fixed
        /// keys for every row.
        /// </summary>
        public List<TileData> GetUserLearningRecommendations(int userId, int languageId, string urlRoot, Uri requestUrl, Mandator mandator, Func<string, string> resourceString)
        {
            // The mandator's ExcludePassedTests flag is passed straight to the query, so any
            // filtering of passed tests happens there and not in this loop.
            DataTable learningReco = GetLearningRecommendations(userId, languageId, 0, mandator.ExcludePassedTests);
            var retVal = new List<TileData>();
            foreach (DataRow row in learningReco.Rows)
            {
                // Title keeps titleForLearners as stored, while description is the same value with
                // HTML stripped, so markup in the title reaches only the title field.
                var tileData = new TileData
                {
                    hoverText = resourceString("General.Open"),
                    textButtonIcon = "info",
                    itemType = ItemType.Test,
                    textButtonTooltip = resourceString("LearnerDesktop.Card.GoToInfo.Tooltip"),
                    description = HtmlStringTools.HtmlToPlainText(row.GetColumnValue<string>("titleForLearners")),
                    title = row.GetColumnValue<string>("titleForLearners"),
                    itemId = row.GetColumnValue<Guid>("test_id").ToString()
                };
                var linkSpecification = new LinkSpecification
                {
                    LinkedObjectId = tileData.itemId,
                    LinkedObjectType = LinkedObjectType.Test,
                    LinkType = ItemLinkType.Info
                };
                // The user is loaded again for each row, so the cost of building links grows with
                // the number of recommendations.
                var linkGenerator = LinkerFactory.CreateGenerator(
                    linkSpecification,
                    mandator,
                    AppUser.Get(userId, false),
                    requestUrl,
                    urlRoot);
                // The tabname parameter makes the generated info link open on the
                // learning-recommendations tab rather than the default tab.
                tileData.itemLink = linkGenerator.GenerateLink().AddQueryParam("tabname", Veldabex.Web.UI.ViewModel.Tabs.ItemInfoTab.TabNames.TestLearningRecommendations);

                // Untouched is the fallback status and stays in place whenever the database status
                // cannot be parsed into the enum.
                tileData.status = new StatusBar
                {
                    status = Web.ViewModel.DTO.React.Enums.StatusLevel.Untouched
                };

                Web.ViewModel.DTO.React.Enums.StatusLevel testStatusLevel;
                if (CommonHelper.TryParseEnum(row.GetColumnValue<int>("status"), out testStatusLevel))
                {
                    tileData.status.status = testStatusLevel;
                }

                string tooltipStringKey = "LearnerDesktop.ToggleControl.Status.LearningRecommendation.Untouched.Tooltip";
                // Only InProgress gets its own tooltip; every other status value shares the
                // untouched tooltip key.
                if (testStatusLevel == StatusLevel.InProgress)
                {
                    tooltipStringKey = "LearnerDesktop.ToggleControl.Status.LearningRecommendation.InProgress.Tooltip";
                }

                tileData.status.text = resourceString(tooltipStringKey);

                var pictograms = new List<Pictogram>();
                // The time-restriction pictogram's text comes from the row's endDate column,
                // formatted by DateRangeFormatter.
                pictograms.Add(new Pictogram
                {
                    className = SpriteIconName.TimeRestriction.ToString(),
                    text = DateRangeFormatter.FormatDateRange(row, "endDate"),
                    tooltipText = resourceString("LearnerDesktop.Item.InfoPage.ToolTip.DateAndlocation")
                });
                tileData.pictograms = pictograms;
                retVal.Add(tileData);
            }
            return retVal;
        }
    }
}
