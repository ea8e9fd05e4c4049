using System;
using Veldabex.BizObjects;

namespace Veldabex.Web.Model.AdminTool
{
    /// <summary>
    /// An administration model that names a contact person.
    /// </summary>
    public interface IModelWithContact
    {
        Guid? ContactId { get; set; }

        BOContacts.Contact ContactInformation { get; set; }

        bool SaveContactInfo(Guid mandatorId);
    }
}
