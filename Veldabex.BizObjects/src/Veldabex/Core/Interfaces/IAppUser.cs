using System;
using System.Collections.Generic;
using System.Globalization;
using Veldabex.Core.Enums;

namespace Veldabex.Core.Interfaces
{
    /// <summary>
    /// A signed-in user as the rendering, linking, booking and authorization code sees it.
    /// </summary>
    public interface IAppUser
    {
        int UserId { get; }

        Guid MandantId { get; }

        int LanguageId { get; }

        /// <summary>The login within the mandator.</summary>
        string UserName { get; }

        /// <summary>The login qualified by the mandator's name ("mandator\login").</summary>
        string LogonName { get; }

        /// <summary>The user's full name.</summary>
        string Name { get; }

        CultureInfo CultureInfo { get; }

        /// <summary>The organisation units the user is a member of.</summary>
        IReadOnlyCollection<Guid> OrganisationUnits { get; }

        bool HasFunction(Function function);

        string ResourceString(string key);
    }
}
