/*
 * Produces a print model listing one user's education times for a qualification within a calendar
 * year. Map takes a GermanIddSource and fills in the user's name and business address from the
 * loaded user data. It then queries credit point rows for the year range. Each row with a positive
 * education time becomes an item with its title, date range, hours and minutes, and provider. The
 * provider defaults to the mandator's configured value and is replaced by the organizer for
 * external items.
 */
using System;
using System.Data;
using WELRODOR.Utils;
using WELRODOR.Utils.DateFormatting;
using Veldabex.BizObjects.Model.AdminTool;
using Veldabex.BizObjects.Model.PrintModels;
using Veldabex.Core;

namespace Veldabex.BizObjects.Mapper.PrintTemplates
{
    public class GermanIddPrintMapper : IPrintMapper
    {
        [Serializable]
        public class GermanIddSource
        {
            /// <summary>
            /// Jahr der Liste
            /// </summary>
            public int? Year { get; set; }
            /// <summary>
            /// Nutzerid
            /// </summary>
            public int UserId { get; set; }
            /// <summary>
            /// Id der Qualifikation/Qualification
            /// </summary>
            public Guid QualificationId { get; set; }
        }

        private readonly AppUser _appUser;

        public string TemplateCodeName
        {
            get { return "GermanIddDocumentation"; }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="GermanIddPrintMapper"/> class.
        /// </summary>
        /// <param name="appUser">The application user.</param>
        public GermanIddPrintMapper(AppUser appUser)
        {
            _appUser = appUser;
        }

        public object Map<TSource>(TSource source)
        {
            var tempSource = source as GermanIddPrintMapper.GermanIddSource;
            var res = new SingleUserGermanIddPrintModel();

            // The year is inserted into the localized title through the resource format string.
            res.TemplateTitle = _appUser.ResourceStringFormat(TemplateCodeName + ".TemplateTitle", tempSource.Year);
            var user = new UserModel{UserID = tempSource.UserId};
            user.InitPageData(_appUser);
            // When either name part is empty, the parts are joined without a separator, so only
            // the present part shows. Street and number follow the same rule below.
            if (string.IsNullOrEmpty(user.LastName) || string.IsNullOrEmpty(user.FirstName))
            {
                res.UserName = string.Format("{0}{1}", user.LastName, user.FirstName);
            }
            else  
            {
                res.UserName = string.Format("{0}, {1}", user.LastName, user.FirstName);
            }

            if (user.BusinessContact != null)
            {
                if (string.IsNullOrEmpty(user.BusinessContact.Street) || string.IsNullOrEmpty(user.BusinessContact.Number))
                {
                    res.StreetAndNumber = string.Format("{0}{1}", user.BusinessContact.Street, user.BusinessContact.Number);
                }
                else
                {
                    res.StreetAndNumber = string.Format("{0}, {1}", user.BusinessContact.Street, user.BusinessContact.Number);
                }
                res.ZipCode = user.BusinessContact.ZipCode;
                res.Town = user.BusinessContact.Town;
                res.Phone = user.BusinessContact.Phone;
                res.Email = user.BusinessContact.EMail;
            }


            // With a Year Y, the bounds passed are January 1 of Y and January 1 of Y+1. Without a
            // Year, they run from January 1, 2000 to January 1 of next year.
            var qualificationDateStart = new DateTime(tempSource.Year.HasValue? tempSource.Year.Value : 2000, 1, 1);
            var qualificationDateEnd = new DateTime(tempSource.Year.HasValue ? tempSource.Year.Value + 1 : (DateTime.Now.Year + 1), 1, 1);

            var itemEducationTimes = BOCreditPoints.GetUsersCreditPoints(tempSource.UserId, qualificationDateStart, qualificationDateEnd, tempSource.QualificationId, false);

            string mandatorEducationProvider = string.Empty;
            DataRow mandant = BOMandator.MandantInfo(_appUser.MandantId);

            // The column check lets mandator records without an "educationProvider" column keep an
            // empty default provider.
            if (mandant != null && mandant.Table.Columns.Contains("educationProvider"))
            {
                mandatorEducationProvider = mandant["educationProvider"].ToString();
            }

            foreach (DataRow row in itemEducationTimes.Rows)
            {
                // Rows whose educationTime is zero, negative or unreadable are left out, because
                // GetInt falls back to 0.
                if (CommonHelper.GetInt(row["educationTime"], 0) > 0)
                {
                    string educationProvider = mandatorEducationProvider;
                    if (CommonHelper.GetBool(row["isExternal"], false))
                    {
                        DataRow dr = BOExternalItems.SelectItem(CommonHelper.GetGuid(row["item_id"]));
                        if (dr != null && dr["organizer"] != null && !string.IsNullOrEmpty(dr["organizer"].ToString()))
                        {
                            educationProvider = dr["organizer"].ToString();
                        }
                    }
                    // When the mandator removes times from dates in the education history, the
                    // options pass a null TimeFormat; otherwise no options are passed.
                    var date = DateRangeFormatter.FormatDateRange(row, "startDate", "endDate",
                        _appUser.Mandator.RemoveTimeFromDatesInEducationHistory? new DateRangeFormatOptions { TimeFormat = null} : null);

                    // educationTime is in minutes and prints as hours:minutes with two-digit
                    // minutes, so 135 gives "2:15" and 60 gives "1:00".
                    res.EducationTimes.Add(new SingleUserGermanIddPrintModel.EducationTimeItem
                    {
                        ItemTitle = row["titleForLearners"].ToString(),
                        Date = date,
                        EducationTime =
                            string.Format("{0}:{1:00}", CommonHelper.GetInt(row["educationTime"], 0)/60,
                                (CommonHelper.GetInt(row["educationTime"], 0) % 60)),
                        EducationProvider = educationProvider
                    });
                }
            }
            return res;
        }
    }
}
