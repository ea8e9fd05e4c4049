/*
 * Builds an Excel list of the selected users for one recertification item and returns its file id,
 * reusing ids kept in the caller's fileIds dictionary. Keys are user id lists, and a lookup scans
 * them with SequenceEqual. A later call with the same ids in the same order returns the stored
 * file without exporting again, while [5, 3] does not match [3, 5]. Only notifications for itemId
 * are read: the first one supplies the title, and each selected user gets one row.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Veldabex.BizObjects.CalendarYearlyCertification;
using Veldabex.Export;

namespace Veldabex.BizObjects.Tas.Export
{
    public class ManagerUsersRecertificationNotificationGenerator
    {
        private readonly ManagerUsersExcelListParameters _parameters;
        
        public ManagerUsersRecertificationNotificationGenerator(ManagerUsersExcelListParameters parameters)
        {
            _parameters = parameters;
        }
        
        public Guid GenerateUsersExcelFile()
        {
            // List keys compare by reference inside the dictionary, hence the scan by content;
            // FirstOrDefault yields null when no key matches.
            var fileIdWithSameUserIds = _parameters.fileIds.Keys.Where(mail => mail.SequenceEqual(_parameters.userIds)).FirstOrDefault();
            if (fileIdWithSameUserIds != null)
                return _parameters.fileIds[fileIdWithSameUserIds];
            
            
            var exporter = new Exporter(_parameters.mandator.ScriptUser);
            // At least one notification for itemId must exist; its title names both the file and
            // the header cell.
            var ycn = _parameters.notifications.Where(n => n.ItemId == _parameters.itemId).FirstOrDefault();
            var fileName = ycn.ItemTitle;
            // Keeps one user per UserId, in the order of first appearance in notifications; ids
            // with no notification for itemId are left out.
            var users = _parameters.notifications.Where(n => n.ItemId == _parameters.itemId && _parameters.userIds.Contains(n.User.UserId.Value)).GroupBy(n => n.User.UserId).Select(group => group.First().User).ToList();


            exporter.InitExportToXLS(fileName + ".xlsx");

            // Row trace: row 1 holds the item caption and title, row 2 today's caption and date,
            // row 3 stays blank, row 4 the column headings, and users start at row 5. The
            // post-increment on each row's last cell moves to the next row.
            int iSheetRow = 1;
            exporter.ExportValueToXls(iSheetRow, 1, _parameters.mandator.ResourceString("AdminTool.General.Caption.ItemInfo"));
            exporter.ExportValueToXls(iSheetRow++, 2, ycn.ItemTitle);
            exporter.ExportValueToXls(iSheetRow, 1, _parameters.mandator.ResourceString("MailTemplate.AdminTool.Placeholder.today"));
            exporter.ExportValueToXls(iSheetRow++, 2, DateTime.Today);

            iSheetRow++;

            exporter.ExportValueToXls(iSheetRow, 1, _parameters.mandator.ResourceString("AdminTool.Teilnehmer.AdminInternalTrainers.Caption.LastName"));
            exporter.ExportValueToXls(iSheetRow, 2, _parameters.mandator.ResourceString("AdminTool.General.Caption.User.FirstName"));
            exporter.ExportValueToXls(iSheetRow, 3, _parameters.mandator.ResourceString("AdminTool.General.Caption.User.LoginName"));
            exporter.ExportValueToXls(iSheetRow, 4, _parameters.mandator.ResourceString("AdminTool.AdminFeedbackReset.Header.Status"));
            exporter.ExportValueToXls(iSheetRow++, 5, _parameters.mandator.ResourceString("AdminTool.AdminStatsTestStatisticsSP.ExpirationDate"));
            foreach (var user in users)
            {
                // Every listed user has a notification for itemId.
                var notification = _parameters.notifications.Where(n => n.ItemId == _parameters.itemId && n.User.UserId == user.UserId).FirstOrDefault();
                exporter.ExportValueToXls(iSheetRow, 1, user.LastName);
                exporter.ExportValueToXls(iSheetRow, 2, user.FirstName);
                exporter.ExportValueToXls(iSheetRow, 3, user.Logon);
                // The status text comes from a resource key built from the enum name of
                // ProgressStatus.
                exporter.ExportValueToXls(iSheetRow, 4, _parameters.mandator.ResourceString("AdminTool.General.ItemStatus." + notification.ProgressStatus.ToString()));
                // The expiration column is always 31 December of the current year, written as
                // day.month.year text.
                exporter.ExportValueToXls(iSheetRow++, 5, $"31.12.{DateTime.Now.Year}");
            }

            var resultFileId = exporter.FinishExportToXLSAndGetFileId();
            // Stores the file id under the caller's list instance, so later changes to that list
            // change what the key matches.
            _parameters.fileIds[_parameters.userIds] = resultFileId;
            
            return resultFileId;
        }
    }

    public class ManagerUsersExcelListParameters
    {
        public List<int> userIds { get; set; }
        public List<CalendarYearlyCertificationNotification> notifications { get; set; }
        public Mandator mandator { get; set; }
        public Guid itemId { get; set; }
        public Dictionary<List<int>, Guid> fileIds { get; set; }
    }
}
