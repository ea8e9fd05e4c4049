/*
 * Copies what a request needs from an AppUser once, at construction, into get-only properties, so
 * later reads don't touch the source user. Functions and organisation units go into new hash sets,
 * which makes HasFunction a constant-time lookup and keeps later changes to the source collections
 * out.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Veldabex.Core.Enums;
using Veldabex.Core.Interfaces;

namespace Veldabex.BizObjects.Users
{
    /// <summary>
    /// What a request needs of the signed-in user, taken once from an <see cref="AppUser"/>: who
    /// the user is, in which mandator and language, and what the user may do.
    /// </summary>
    public class AppUserInfo : IAppUser
    {
        private readonly HashSet<Function> _functions;
        private readonly HashSet<Guid> _organisationUnits;

        public AppUserInfo(AppUser user)
        {
            // A null user fails here rather than on the first property read.
            if (user == null)
                throw new ArgumentNullException(nameof(user));
            UserId = user.UserId;
            MandantId = user.MandantId;
            Mandator = user.Mandator;
            LanguageId = user.LanguageId;
            UserName = user.UserName;
            LogonName = user.LogonName;
            Name = user.Name;
            CultureInfo = user.CultureInfo;
            // Duplicates collapse to one entry; a null collection makes the HashSet constructor
            // throw.
            _functions = new HashSet<Function>(user.Functions);
            _organisationUnits = new HashSet<Guid>(user.OrganisationUnits);
        }

        public int UserId { get; }

        public Guid MandantId { get; }

        public Mandator Mandator { get; }

        public int LanguageId { get; }

        public string UserName { get; }

        public string LogonName { get; }

        public string Name { get; }

        public CultureInfo CultureInfo { get; }

        public IReadOnlyCollection<Guid> OrganisationUnits => _organisationUnits;

        public bool HasFunction(Function function)
        {
            return _functions.Contains(function);
        }

        public string ResourceString(string key)
        {
            // Uses the language captured at construction; with LanguageId 2, the key goes to
            // Mandator.ResourceString(key, 2).
            return Mandator.ResourceString(key, LanguageId);
        }
    }
}
