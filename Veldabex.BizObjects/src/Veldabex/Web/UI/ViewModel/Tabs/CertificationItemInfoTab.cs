/*
 * Groups what the certification tab shows for one user in the nested Properties class. Plain
 * settable values hold the recertification rules, while getter-only PropertyValue pairs, each of a
 * nullable and a non-null type, hold the certificate, its dates and the override periods.
 */
using System;
using Veldabex.Core.Properties;
using Veldabex.Core.Enums;

namespace Veldabex.Web.UI.ViewModel.Tabs
{
    /// <summary>
    /// The certification tab of an item for one user.
    /// </summary>
    public class CertificationItemInfoTab
    {
        public class Properties
        {
            public bool IsExcludedFromRecertification { get; set; }

            public CertificationType CertificationType { get; set; }

            /// <summary>
            /// A short year and a byte interval bound these values to those types' ranges, so the
            /// interval can be at most 255.
            /// </summary>
            public short ReCertYearlyStartYear { get; set; }

            public byte ReCertYearlyInterval { get; set; }

            /// <summary>
            /// These PropertyValue members are created with the instance and cannot be replaced,
            /// only filled in place.
            /// </summary>
            public PropertyValue<Guid?, Guid> CertificateId { get; } = new PropertyValue<Guid?, Guid>();

            public PropertyValue<DateTime?, DateTime> AssignedDate { get; } = new PropertyValue<DateTime?, DateTime>();

            public PropertyValue<DateTime?, DateTime> ExpirationDate { get; } = new PropertyValue<DateTime?, DateTime>();

            /// <summary>
            /// The four override periods are nullable integer pairs, so a tab can carry no override
            /// at all.
            /// </summary>
            public PropertyValue<int?, int> OverrideMonths { get; } = new PropertyValue<int?, int>();

            public PropertyValue<int?, int> OverrideInitialMonths { get; } = new PropertyValue<int?, int>();

            public PropertyValue<int?, int> OverrideAlertMonths { get; } = new PropertyValue<int?, int>();

            public PropertyValue<int?, int> Override2ndAlertWeeks { get; } = new PropertyValue<int?, int>();

            public PropertyValue<string, string> ProcessingPeriod { get; } = new PropertyValue<string, string>();
        }
    }
}
