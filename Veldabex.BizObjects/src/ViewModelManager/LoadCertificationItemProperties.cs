/*
 * Fills the certification tab view model of one item for one user from the row returned by
 * BOItems.ItemInfoCertification. The certificate id and assigned date are copied whenever a row
 * exists, while recertification fields are filled only if
 * BOItems.IsUserExcludedFromRecertification reports the user as not excluded. The certification
 * type then picks which override values are read: date span items get expiration and override
 * months, and yearly types get start year and interval when calendarYearlyRecertificationActive is
 * true. Finally, for date span items of type Document, Module or Seminar that have an alert
 * override, a processing period from the alert start to the expiration date is built with
 * shortDateFormat.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Veldabex.Core.Enums;
using Veldabex.Core.Properties;
using WELRODOR.Utils;
using Veldabex.Core.Helper;
using Veldabex.Web.UI.ViewModel.Tabs;

namespace Veldabex.BizObjects.ViewModelManager
{
    #region Class Definition

    public static class LoadCertificationItemProperties
    {
        #region Public Static Methods

        public static void Load(Guid id, int userId, int? version, CertificationItemInfoTab.Properties props,
            string shortDateFormat, bool calendarYearlyRecertificationActive = true)
        {
            DataRow dataRow = BOItems.ItemInfoCertification(id, version, userId);

            //set properties
            if (dataRow != null)
            {
                props.CertificateId.SetValue(CommonHelper.GetGuidNullable(dataRow[Columns.CERTIFICATE]));

                // The CertificatePossible label is applied only for a non-empty certificate Guid;
                // a null or Guid.Empty id keeps the existing label.
                if (props.CertificateId.HasValue && props.CertificateId.Value != Guid.Empty)
                    props.CertificateId.Label = new PropertyValue<Guid?, Guid>.Resources("CertificatePossible");

                props.AssignedDate.SetValue(CommonHelper.GetDate(dataRow[Columns.ASSIGNEDDATE]));

                // When the user is excluded, nothing below runs, so IsExcludedFromRecertification
                // and every recertification property keep whatever values props already had.
                if (!BOItems.IsUserExcludedFromRecertification(id, userId))
                {
                    props.IsExcludedFromRecertification = false;

                    // A DBNull type leaves the existing CertificationType in place, and that value
                    // then decides which branch below runs.
                    if (dataRow[Columns.CERTIFICATIONTYPE] != DBNull.Value)
                        props.CertificationType = (CertificationType) dataRow[Columns.CERTIFICATIONTYPE];

                    if (props.CertificationType == CertificationType.DateSpan)
                    {
                        // The expiration date is read only when an assigned date was found.
                        if (props.AssignedDate.HasValue)
                            props.ExpirationDate.SetValue(CommonHelper.GetDate(dataRow[Columns.EXPIRATIONDATE]));

                        props.OverrideMonths.SetValue(CommonHelper.GetInt(dataRow[Columns.OVERRIDESPANMONTHS]));
                        props.OverrideInitialMonths.SetValue(
                            CommonHelper.GetInt(dataRow[Columns.OVERRIDEINITIALMONTHS]));
                        props.OverrideAlertMonths.SetValue(CommonHelper.GetInt(dataRow[Columns.OVERRIDEALERTMONTHS]));
                        props.Override2ndAlertWeeks.SetValue(CommonHelper.GetInt(dataRow[Columns.OVERRIDE2NDALERTWEEKS]));
                    }

                    // Anniversary and calendar yearly types both depend on the
                    // calendarYearlyRecertificationActive switch, which defaults to true.
                    if ((props.CertificationType == CertificationType.AnniversaryYearly ||
                         props.CertificationType == CertificationType.CalendarYearly) &&
                        calendarYearlyRecertificationActive)
                    {
                        // These are unboxing casts, so the columns must hold exactly a short and a
                        // byte; DBNull or another numeric type throws InvalidCastException.
                        props.ReCertYearlyStartYear = (short) dataRow[Columns.CERTYEARLYSTARTYEAR];
                        props.ReCertYearlyInterval = (byte) dataRow[Columns.CERTYEARLYINTERVAL];
                        // OverrideAlertMonths is read here too, but the processing period below is
                        // built only for DateSpan, so for yearly types it only fills the property.
                        props.OverrideAlertMonths.SetValue(CommonHelper.GetInt(dataRow[Columns.OVERRIDEALERTMONTHS]));
                    }

                    // Send Processing Period
                    if (props.OverrideAlertMonths.HasValue || props.Override2ndAlertWeeks.HasValue)
                    {
                        // The IsNull check covers the .Value call below, which would throw on a
                        // missing expiration date.
                        if (!(dataRow.IsNull(Columns.EXPIRATIONDATE)) &&
                            (props.CertificationType == CertificationType.DateSpan))
                        {
                            // Only these three item types get a processing period; the item type
                            // is read with a default of 0.
                            if (new List<int>()
                                {
                                    (int) Indentifiers.Document, (int) Indentifiers.Module, (int) Indentifiers.Seminar
                                }.Contains(CommonHelper.GetInt(dataRow[Columns.ITEMTYPEID], 0)))
                            {
                                // property OverrideDate = expiration date is from dataset
                                DateTime timeProp = CommonHelper.GetDate(dataRow[Columns.EXPIRATIONDATE]).Value;
                                // Alert months take precedence over second alert weeks: with 3
                                // months the period starts 3 months before expiration, and with
                                // only 2 weeks it starts 14 days before.
                                if (props.OverrideAlertMonths.HasValue)
                                    timeProp = timeProp.AddMonths(props.OverrideAlertMonths.Value * -1);
                                else if (props.Override2ndAlertWeeks.HasValue)
                                    timeProp = timeProp.AddDays(props.Override2ndAlertWeeks.Value * -7);
                                DateTime? endTime = CommonHelper.GetDate(dataRow[Columns.EXPIRATIONDATE]);
                                // Both ends use the caller's shortDateFormat and are joined by " -
                                // ".
                                string processingPeriod = timeProp.ToString(shortDateFormat) + " - " +
                                                          endTime.Value.ToString(shortDateFormat);
                                props.ProcessingPeriod.SetValue(processingPeriod);
                            }
                        }
                    }
                }
            }
        }

        #endregion

        #region Columns

        internal static class Columns
        {
            public const string CERTIFICATE = "certificate_id";
            public const string ASSIGNEDDATE = "assignedDate";
            /// <summary>
            /// The expiration date is stored in the overrideDate column.
            /// </summary>
            public const string EXPIRATIONDATE = "overrideDate";
            public const string OVERRIDESPANMONTHS = "overrideSpanMonths";
            public const string OVERRIDEINITIALMONTHS = "overrideInitialMonths";
            public const string OVERRIDEALERTMONTHS = "overrideAlertSpanMonths";
            public const string OVERRIDE2NDALERTWEEKS = "override2ndAlertSpanWeeks";
            public const string CERTIFICATIONTYPE = "certificationType";
            public const string CERTYEARLYINTERVAL = "certYearlyInterval";
            public const string CERTYEARLYSTARTYEAR = "certYearlyStartYear";
            public const string ITEMTYPEID = "itemType_id";
        }

        #endregion
    }

    #endregion
}
