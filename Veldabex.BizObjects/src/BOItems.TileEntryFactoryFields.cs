/*
 * Holds the fields of the private nested EducationTimeTileEntryFactory in BOItems: a root URL
 * string, an AppUser, a request URI and a delegate that returns localized text.
 */
using System;
using Veldabex.BizObjects.DataAccess;
using Veldabex;
using Veldabex.BizObjects;
using Veldabex.DataAccess;
using SasUri = System.Uri;
using System.Security.Cryptography.X509Certificates;
using WELRODOR.Utils;
using Veldabex.ConfigurationSections;

namespace Veldabex.BizObjects
{
    public sealed partial class BOItems : IItemData
    {
        private sealed partial class EducationTimeTileEntryFactory
        {
            /// <summary>
            /// Stored as a plain string, so unlike requestUrl it is not parsed or checked as a URI.
            /// </summary>
            public string urlRoot;
            public AppUser appUser;
            /// <summary>
            /// Same type as the SasUri alias declared above.
            /// </summary>
            public System.Uri requestUrl;
            /// <summary>
            /// Looks up a text of the user's language by its key.
            /// </summary>
            public Func<string, string> resourceString;
        }
    }
}
