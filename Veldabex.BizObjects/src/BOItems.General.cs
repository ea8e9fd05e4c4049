/*
 * Static query helpers on the partial BOItems class that run stored procedures and reshape the
 * rows for callers. Most of them open a connection from Database.CreateConnection and use Dapper
 * with dynamic rows, mapping columns by name into a dictionary, tuples or tile entry view models.
 * One uses DbAccess with a SqlParameter list and hands back the raw first DataRow. The
 * recertification queries restrict results to the certification types allowed for the user's
 * mandator, sent as a dbo.typeIntList table-valued parameter; no method shares state with another,
 * and each opens and disposes its own connection.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Data.OleDb;
using System.Linq;

using Veldabex.Core.Enums;
using Veldabex.Web.ViewModel.ListEntries;
using Veldabex.Core;
using Veldabex.DataAccess;
using WELRODOR.Utils;
using Veldabex.BizObjects.DataAccess;
using Dapper;

namespace Veldabex.BizObjects
{
    public sealed partial class BOItems : IItemData
    {
        /// <summary>
        /// Maps each organisation unit assigned to the item to its Right, optionally for one
        /// version and mandator; null version or mandatorId reach the procedure as SQL NULL.
        /// </summary>
        public static Result<Dictionary<Guid, Right>> GetAssignedItemOrganisationUnitsPermissions(Guid itemId, int? version = null, Guid? mandatorId = null)
        {
            var param = new DynamicParameters(new { itemId, version, mandatorId });
            // The procedure's return code is captured here and checked after the rows are read.
            param.Add("returnValue", dbType: DbType.Int32, direction: ParameterDirection.ReturnValue);
            using var connection = Database.CreateConnection();

            connection.Open();
            // ToDictionary throws if the procedure returns the same organisation unit twice; each
            // permission column value is cast to int and then to Right.
            var result = connection.Query("sp_GetAssignedItemOrganisationUnitsPermissions", param, commandTimeout: Database.CommandTimeout, commandType: CommandType.StoredProcedure)
                .ToDictionary(key => (Guid)CommonHelper.GetGuid(key.organisationUnit_id), val => (Right)(int)val.permission);

            // Read only after ToDictionary has consumed the result set, because the return value
            // is not available until the rows have been read.
            int res = param.Get<int>("@returnValue");
            // Only a return code of 1 is treated as failure; 0 or any other code yields Ok,
            // possibly with an empty dictionary.
            if (res == 1)
            {
                string message = $"No version info available for item {itemId} in version {version}";
                return Result.Fail<Dictionary<Guid, Right>>(message);
            }

            return Result.Ok(result);
        }

        /// <summary>
        /// Returns the first row of the first table from sp_GetCurrentTrainingTitleGlobalRight, or
        /// null when nothing comes back.
        /// </summary>
        public static DataRow? GetCurrentTrainingTitleGlobalRight(Guid itemId, AppUser appUser, Guid? itemMandatorId = null)
        {
            var sqlParameters = new List<SqlParameter>();
            sqlParameters.Add(new SqlParameter("@itemId", itemId));
            // The mandator's TrainingsMultiMandator flag is sent as 1 or 0.
            sqlParameters.Add(new SqlParameter("@multiMandator", Convert.ToInt32(appUser.Mandator.TrainingsMultiMandator ? 1 : 0)));
            sqlParameters.Add(new SqlParameter("@userMandatorId", appUser.Mandator.Id));
            // @itemMandatorId is omitted from the call entirely, rather than sent as NULL, when no
            // value is given.
            if (itemMandatorId.HasValue)
            {
                sqlParameters.Add(new SqlParameter("@itemMandatorId", itemMandatorId));
            }

            using (DbAccess dbAccess = new DbAccess())
            {
                DataSet? ds = dbAccess.GetDataSetRows("sp_GetCurrentTrainingTitleGlobalRight", sqlParameters);
                // A null dataset, a dataset with no tables and an empty first table all lead to
                // null; rows after the first are ignored.
                if (ds != null && ds.Tables.Count > 0 && ds.Tables[0].Rows.Count > 0)
                {
                    return ds.Tables[0].Rows[0];
                }
            }

            return null;
        }

        /// <summary>
        /// Returns one (expirationState, count) pair per row for the user's recertification gauge,
        /// with nowReadyForScore passed as a fixed 6.
        /// </summary>
        public static List<(int expirationState, int count)> GetRecertififcationDataForGauge(int userId)
        {
            var appUser = AppUser.Get(userId, false);
            // Only items of the certification types allowed for the user's own mandator are
            // counted.
            var allowedCertificationTypes = BOExpiredItems.GetAllowedCertificationTypesForMandator(appUser.MandantId);
            var param = new DynamicParameters(new
            {
                userId = userId,
                mandatorId = appUser.MandantId,
                nowReadyForScore = 6,
                certificationTypes = DbUtil.ConvertToDataTable(allowedCertificationTypes.Cast<int>(), "value").AsTableValuedParameter("dbo.typeIntList"),
            });

            using var connection = Database.CreateConnection();
            connection.Open();

            // The casts throw if expirationState or count comes back NULL.
            var result = connection.Query("sp_GetRecertificationDataForGauge", param, commandTimeout: Database.CommandTimeout, commandType: CommandType.StoredProcedure)
                .Select(x => (expirationState: (int)x.expirationState, count: (int)x.count))
                .ToList();

            return result;
        }

        /// <summary>
        /// Builds one page of recertification tiles for the user; the query runs for the mandatorId
        /// argument, while the allowed certification types come from the user's own mandator, so
        /// the two can differ.
        /// </summary>
        public static List<RecertificationItemTileEntry> GetRecertificationItemTileEntries(int userId, Guid mandatorId, int pageIndex, int recordsPerPage, int expirationState, string urlRoot, Uri requestUrl)
        {
            var appUser = AppUser.Get(userId, false);
            var allowedCertificationTypes = BOExpiredItems.GetAllowedCertificationTypesForMandator(appUser.MandantId);
            var param = new DynamicParameters(new
            {
                userId = userId,
                mandatorId = mandatorId,
                pageIndex = pageIndex,
                recordsPerPage = recordsPerPage,
                expirationState = expirationState,
                certificationTypes = DbUtil.ConvertToDataTable(allowedCertificationTypes.Cast<int>(), "value").AsTableValuedParameter("dbo.typeIntList"),
            });

            // Declared as an output parameter so the procedure can report its total row count
            // alongside the page.
            param.Add("@recordsInDatabase", dbType: DbType.Int32, direction: ParameterDirection.Output);
            using var connection = Database.CreateConnection();

            connection.Open();
            var result = connection.Query("sp_TileRecertificationItems", param, commandTimeout: Database.CommandTimeout, commandType: CommandType.StoredProcedure)
                .Select(x =>
                {
                    Guid itemId = x.item_id;
                    int itemVersion = (int)x.version;
                    // The typ column holds the numeric ItemType value.
                    ItemType type = (ItemType)x.typ;

                    // Every tile is marked NeedsRecertification, and its view URL is built from
                    // urlRoot with the item id and version as route values.
                    return new RecertificationItemTileEntry
                    {
                        ItemId = itemId,
                        ItemVersion = itemVersion,
                        Title = x.title,
                        Description = x.description,
                        OtherOrganisationUnits = x.otherOrgUnits,
                        MyOrganisationUnit = x.myOrgUnit,

                        ExpirationState = (int)x.expirationState,

                        ItemType = type,

                        NumberAssigned = (int)x.numberAssigned,

                        NumberStartedUsers = (int)x.numberStarted,
                        NumberCompeletedUsers = (int)x.numberCompleted,

                        Action = (int)CertificationActionType.NeedsRecertification,

                        LObjectViewUrl = CommonHelper.GetFullAppUrl("/Item/View", new { Id = itemId, Version = itemVersion }, urlRoot)!,

                        ItemCreationErrors = (int)x.itemCreationErrors,
                        Linked = x.linked,
                        IsHidden = x.isHidden,

                        LinkedItemId = x.linkedItemId,
                        LinkedItemVersion = x.linkedItemVersion,
                        LinkedItemTitle = x.linkedItemTitle,
                        SingleOrgUnitId = x.organisationUnit_id,
                        TraineeId = userId,
                        MandatorId = x.item_MandatorId,
                    };
                })
                .ToList();

            return result;
        }

        /// <summary>
        /// Builds one page of education time tiles; resourceString turns resource keys into
        /// localized text for comments, type titles and grade comments.
        /// </summary>
        public static List<EducationTimeTileEntry> GetEducationTimeItemTileEntries(int userId, Guid mandatorId, int pageIndex, int recordsPerPage, ItemType itemType, Guid? qualificationId, int nowReadyForScore, Func<string, string> resourceString,
            string urlRoot, Uri requestUrl)
        {
            // The mandator's item types available for qualifications are passed as a table-valued
            // parameter to limit which items are returned.
            var mandator = BOMandator.GetMandator(mandatorId);
            var param = new DynamicParameters(new
            {
                userId = userId,
                mandatorId = mandatorId,
                pageIndex = pageIndex,
                recordsPerPage = recordsPerPage,
                itemType = itemType,
                qualificationId = qualificationId,
                nowReadyForScore = nowReadyForScore,
                availableItemTypes = DbUtil.ConvertToDataTable(mandator.AvailableItemTypesForQualifications.Cast<int>(), "value").AsTableValuedParameter("dbo.typeIntList"),
            });

            param.Add("@recordsInDatabase", dbType: DbType.Int32, direction: ParameterDirection.Output);

            // The user is loaded only to decide, below, whether the Editor field shows the real
            // value or a mask.
            var appUser = AppUser.Get(userId, false);

            using var connection = Database.CreateConnection();

            connection.Open();
            var result = connection.Query("sp_TileEducationTimeItems", param, commandTimeout: Database.CommandTimeout, commandType: CommandType.StoredProcedure)
                .Select(x =>
                {
                    Guid itemId = x.item_id;
                    int itemVersion = (int)x.version;
                    ItemType type = (ItemType)x.typ;

                    // A NULL hasCertificate column counts as false.
                    bool hasCertificate = (bool)(x.hasCertificate ?? false);
                    // Availability is reported only when the user holds no certificate yet, so at
                    // most one of the two flags is true.
                    bool isCertificateAvailable = !hasCertificate && (bool)(x.isCertificateAvailable ?? false);

                    string comment = "";

                    // Certificate text is only produced for LongPresentation items; every other
                    // type starts with an empty comment.
                    if (type == ItemType.LongPresentation)
                    {
                        if (type == ItemType.LongPresentation)
                        {
                            // An existing certificate takes precedence over an available one, e.g.
                            // hasCertificate true gives AlreadyHaveCertificate whatever
                            // isCertificateAvailable held.
                            if (hasCertificate)
                                comment = resourceString("AlreadyHaveCertificate");
                            else if (isCertificateAvailable)
                                comment = resourceString("CertificateIsAvailable");
                        }
                    }

                    // When creation errors exist, the error note is appended after any certificate
                    // text, with ", " passed to AddCollectionElement as the separator.
                    if (x.itemCreationErrors > 0)
                        comment = CommonHelper.AddCollectionElement(comment, "", "", ", ") + resourceString("ThereWereErrorsCreatingSomeItems");

                    // Creator is always "zzzz"; Editor is "zzzz" for internal users and "***" for
                    // everyone else. The type title key is "type" plus the enum name, e.g.
                    // ItemType.LongPresentation looks up "typeLongPresentation".
                    return new EducationTimeTileEntry
                    {
                        ItemId = itemId,
                        ItemVersion = itemVersion,
                        Title = x.title,
                        Description = x.description,
                        Children = x.numberChildren,

                        Creator = "zzzz",
                        Editor = appUser.GetValueFromAttribute(UserAttributes.IsInternalVeldabexUser) ? "zzzz" : "***",
                        ValidFrom = x.validFrom,
                        ValidTo = x.validTo,
                        ChangeDescription = x.changeDescription,

                        ItemType = type,
                        ItemTypeTitle = resourceString("type" + type.ToString().Trim()),

                        PresentationHours = x.hours,
                        PresentationMinutes = x.minutes,

                        ObjectSearchItemUrl = x.searchItemUrl,

                        ItemCreationErrors = (int)x.itemCreationErrors,

                        QualificationId = x.qualification_id,
                        Linked = x.linked,
                        IsHidden = x.isHidden,
                        Comment = comment,
                        GradeComment = CommonHelper.GetGradeComment(x.grade, resourceString),
                        LObjectViewUrl = CommonHelper.GetFullAppUrl("/LearningObject/View", new { Id = itemId, Version = itemVersion }, urlRoot)!,
                        DetailsUrl = CommonHelper.GetFullAppUrl("/LearningObject/Details", new { Id = itemId, Version = itemVersion }, urlRoot)!,

                        HasCertificate = hasCertificate,
                        IsCertificateAvailable = isCertificateAvailable,
                        CertificateId = x.certificate_id,

                        LinkedItemId = x.linkedItemId,
                        LinkedItemVersion = x.linkedItemVersion,
                        LinkedItemTitle = x.linkedItemTitle,
                    };
                })
                .ToList();

            return result;
        }
    }
}
