using System.Collections.Generic;

namespace Veldabex.BizObjects.Comparers
{
    /// <summary>
    /// Decides whether an edit changed a contact: every field, as the contact compares itself.
    /// </summary>
    public static class ContactComparer
    {
        public static IEqualityComparer<BOContacts.Contact> DataComparer => EqualityComparer<BOContacts.Contact>.Default;
    }
}
