/*
 * Builds an xlsx list of users with their recertification status for one item and returns the
 * exported file's id. The ids are remembered in the parameters' fileIds, so asking again for the
 * same user id sequence returns the earlier file without exporting. Rows come from the
 * notifications whose user id is in userIds, with one row per distinct user.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Veldabex.BizObjects.Tas.Tests;
using Veldabex.BizObjects.CalendarYearlyCertification;
using Veldabex.Core.DTO;
using Veldabex.Export;
namespace Veldabex.BizObjects.Tas.Export;

/// <summary>
/// Aggregates information from <see cref="ManagerUsersExcelListParameters"/> to generate an XLS file (list of all users recertifications)
/// </summary>
public class ManagerUsersRecertificationNotificationGenerator
{
    private readonly ManagerUsersExcelListParameters _parameters;

    public ManagerUsersRecertificationNotificationGenerator(ManagerUsersExcelListParameters parameters)
    {
        _parameters = parameters;
    }

    public Guid GenerateUsersExcelFile()
    {
        // Check if we have file with this user ids -> includes the same title as well
        List<int> alreadyGenerated = _parameters.fileIds.Keys.Where(mail => mail.SequenceEqual(_parameters.userIds)).FirstOrDefault();
        // The lookup compares lists element by element and in order, so [1,2] and [2,1] count as
        // different requests.
        if (alreadyGenerated != null)
        {
            return _parameters.fileIds[alreadyGenerated];
        }
        var exporter = new Exporter(_parameters.mandator.ScriptUser);
        // The first notification for the item supplies the sheet title and the file name.
        CalendarYearlyCertificationNotification notification = _parameters.notifications.Where(n => n.ItemId == _parameters.itemId).FirstOrDefault();
        string trainingtitle = notification.ItemTitle;
        // Keeps the first user object for each user id found in userIds, in notification order.
        // Users without notifications get no row.
        var notificationList = _parameters.notifications.Where(n => _parameters.userIds.Contains(n.User.UserId.Value)).GroupBy(n => n.User.UserId).Select(group => group.First().User).ToList();
        exporter.InitExportToXLS(trainingtitle + ".xlsx");
        // Layout: the item caption and title go on row 1 and today's date on row 2. Row 3 stays
        // empty, the column headers go on row 4, and users start on row 5.
        int row = 1;
        // Item title headers
        exporter.ExportValueToXls(row, 1, _parameters.mandator.ResourceString("AdminTool.General.Caption.ItemInfo"), 0, null);
        exporter.ExportValueToXls(row++, 2, notification.ItemTitle, 0, null);
        exporter.ExportValueToXls(row, 1, _parameters.mandator.ResourceString("MailTemplate.AdminTool.Placeholder.today"), 0, null);
        exporter.ExportValueToXls(row++, 2, DateTime.Today, 0, null);
        row++;
        //User headers
        exporter.ExportValueToXls(row, 1, _parameters.mandator.ResourceString("AdminTool.Teilnehmer.AdminInternalTrainers.Caption.LastName"), 0, null);
        exporter.ExportValueToXls(row, 2, _parameters.mandator.ResourceString("AdminTool.General.Caption.User.FirstName"), 0, null);
        exporter.ExportValueToXls(row, 3, _parameters.mandator.ResourceString("AdminTool.General.Caption.User.LoginName"), 0, null);
        exporter.ExportValueToXls(row, 4, _parameters.mandator.ResourceString("AdminTool.AdminFeedbackReset.Header.Status"), 0, null);
        exporter.ExportValueToXls(row++, 5, _parameters.mandator.ResourceString("AdminTool.AdminStatsTestStatisticsSP.ExpirationDate"), 0, null);
        // Users values
        foreach (UserBasicDetails user in notificationList)
        {
            notification = _parameters.notifications.Where(n => n.ItemId == _parameters.itemId && n.User.UserId == user.UserId).FirstOrDefault();
            exporter.ExportValueToXls(row, 1, user.LastName, 0, null);
            exporter.ExportValueToXls(row, 2, user.FirstName, 0, null);
            exporter.ExportValueToXls(row, 3, user.Logon, 0, null);
            // The status label comes from a resource key built from the enum value's name.
            exporter.ExportValueToXls(row, 4, _parameters.mandator.ResourceString("AdminTool.General.ItemStatus." + notification.ProgressStatus), 0, null);
            // The expiration date is written as the text 31.12 followed by the current year, not
            // taken from the notification.
            exporter.ExportValueToXls(row++, 5, $"31.12.{DateTime.Now.Year}", 0, null);
        }
        Guid fileid = exporter.FinishExportToXLSAndGetFileId();
        // Stored under the userIds list instance, which the SequenceEqual scan above will match on
        // a later call.
        _parameters.fileIds[_parameters.userIds] = fileid;
        return fileid;
    }
}

public class ManagerUsersExcelListParameters
{
    public List<int> userIds { get; set; }
    public List<CalendarYearlyCertificationNotification> notifications { get; set; }
    public Mandator mandator { get; set; }
    public Guid itemId { get; set; }
    /// <summary>
    /// A Dictionary compares List keys by reference, which is why lookups scan the keys with
    /// SequenceEqual instead of using the indexer.
    /// </summary>
    public Dictionary<List<int>, Guid> fileIds { get; set; }
}
