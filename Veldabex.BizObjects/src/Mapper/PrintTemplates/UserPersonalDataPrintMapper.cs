/*
 * Copies a user's personal data into the print model for a personal data sheet. Map first sets the
 * print date and a localized description, replacing its placeholders with the user's names, logon
 * and mandator name. It then copies the master data and one business and one private contact.
 */
using System;
using WELRODOR.Utils;
using Veldabex.BizObjects.Model.AdminTool;
using Veldabex.BizObjects.Model.PrintModels;

namespace Veldabex.BizObjects.Mapper.PrintTemplates
{
    public class UserPersonalDataPrintMapper : IPrintMapper
    {
        private readonly AppUser _appUser;

        public string TemplateCodeName
        {
            get { return "UserPersonalData"; }
        }

        public UserPersonalDataPrintMapper(AppUser appUser)
        {
            _appUser = appUser;
        }

        public object Map<TSource>(TSource source)
        {
            var tempSource = source as UserModel;

            if (tempSource == null)
            {
                return null;
            }

            var res = new UserPersonalDataPrintModel();
            // The date pattern comes from the "ShortDateFormatString" resource, not from the
            // culture.
            res.PrintDate = string.Format("{0}: {1}", _appUser.ResourceString("UserPersonalData.PrintDate"), DateTime.Now.Date.ToString(_appUser.ResourceString("ShortDateFormatString")));
            res.Description = _appUser.ResourceString("UserPersonalData.Description");
            // Placeholders are replaced literally. String.Replace with a null value removes the
            // placeholder, and a mandator that cannot be found yields an empty name.
            res.Description = res.Description.Replace("{firstname}", tempSource.FirstName);
            res.Description = res.Description.Replace("{lastname}", tempSource.LastName);
            res.Description = res.Description.Replace("{username}", tempSource.Logon);
            var mandator = BOMandator.GetMandator(tempSource.Mandator_Id);
            string mandatorName = mandator != null ? mandator.Name : "";
            res.Description = res.Description.Replace("{mandatorname}", mandatorName);

            res.FirstName = tempSource.FirstName;
            res.LastName = tempSource.LastName;
            // not_specified prints as empty. Any other gender uses its enum name as the suffix of
            // the resource key.
            res.Gender = tempSource.Gender == Veldabex.Core.Enums.Gender.not_specified ? string.Empty : _appUser.ResourceString(string.Format("AdminTool.Teilnehmer.Geschlecht.{0}", tempSource.Gender));
            res.EmployeeID = tempSource.InternalID;
            res.RegisterNumber = tempSource.ExternalID;
            
           var d = tempSource.Birthday;
            // The birthday uses DateTime's default ToString, which gives date and time in the
            // current culture rather than the resource date pattern.
            res.Birthday = d.HasValue ? d.ToString() : "";

            // Values are written into element 0 of each contact list, which must already exist
            // when the print model is created. Street and number are always joined with a space,
            // so a missing part leaves a leading or trailing space.
            res.BussinessContacts[0].Country = tempSource.BusinessContact.CountryValue.HasValue ? tempSource.BusinessContact.CountryValue.ToString() : "";
            res.BussinessContacts[0].Email = tempSource.BusinessContact.EMail;
            res.BussinessContacts[0].Mobile = tempSource.BusinessContact.Mobile;
            res.BussinessContacts[0].Phone = tempSource.BusinessContact.Phone;
            res.BussinessContacts[0].StreetAndNumber = tempSource.BusinessContact.Street + " " + tempSource.BusinessContact.Number;
            res.BussinessContacts[0].Town = tempSource.BusinessContact.Town;
            res.BussinessContacts[0].ZipCode = tempSource.BusinessContact.ZipCode;
           
            res.PrivateContacts[0].Country = tempSource.PrivateContact.CountryValue.HasValue ? tempSource.PrivateContact.CountryValue.ToString() : "";
            res.PrivateContacts[0].Email = tempSource.PrivateContact.EMail;
            res.PrivateContacts[0].Mobile = tempSource.PrivateContact.Mobile;
            res.PrivateContacts[0].Phone = tempSource.PrivateContact.Phone;
            res.PrivateContacts[0].StreetAndNumber = tempSource.PrivateContact.Street + " " + tempSource.PrivateContact.Number;
            res.PrivateContacts[0].Town = tempSource.PrivateContact.Town;
            res.PrivateContacts[0].ZipCode = tempSource.PrivateContact.ZipCode;

            return res;
        }
    }
}
