using System;
using System.Collections.Generic;
using System.Linq;
using Veldabex.Core;
using Veldabex.Core.Enums;
using Veldabex.Core.Interfaces;

namespace Veldabex.BizObjects.Authorization
{
	/// <summary>
	/// Resolves a user's effective right in a fixed order: full access, the passed-in org unit
	/// right, the item's org unit rights, then the global right.
	/// </summary>
	public class ItemOuAuthorizationChecker
	{
		/// <summary>
		/// get real user right in case of item is in different org unit
		/// </summary>
		/// <param name="userToCheck">Current user who wants to get right</param>
		/// <param name="globalRight">Gets or sets the right given to everyone, without any restrictions</param>
		/// <param name="maxUserOuRight">Max right to SHOW object out of item org units</param>
		/// <param name="ownerId">Owner Id of the item (Person)</param>
		/// <param name="itemId">Item Id from where/use permissions to get</param>
		/// <returns></returns>
		public static Right GetUserItemRight(IAppUser userToCheck, Right globalRight, Right maxUserOuRight,
			int ownerId, Guid itemId)
		{
			if (userToCheck == null)
				throw new ArgumentNullException("userToCheck");

			// if user is owner or user has capability FullAccess
			if (globalRight == Right.FullAccess || ownerId.Equals(userToCheck.UserId) ||
				userToCheck.HasFunction(CB.FunctionFullDataAccess))
				return Right.FullAccess;

			// A non-None maxUserOuRight is returned as is, even when lower than globalRight, and
			// the database is not queried.
			if (maxUserOuRight != Right.None)
				return maxUserOuRight;

			// On a failed lookup the dictionary stays empty and the result falls back to
			// globalRight.
			var organisationUnitsPermissions = new Dictionary<Guid, Right>();
			// get real item rights (from DB) - eg. item organisation unit permissions
			BOItems.GetAssignedItemOrganisationUnitsPermissions(itemId).OnSuccess(p =>
				organisationUnitsPermissions = p)
				.OnFailure(organisationUnitsPermissions.Clear);

			// organisationUnitsPermission is not null and is not empty, 
			if (organisationUnitsPermissions.Any())
			{
				// select permissions where user is member of organisation unit (spocitat - prunik)
				var intersectionPermissions = organisationUnitsPermissions.Where(
					pair => userToCheck.OrganisationUnits.Contains(pair.Key));

				// get max right from select
				var maxOuPermission = intersectionPermissions.Any()
					? intersectionPermissions.Max(pair => pair.Value)
					: Right.None;

				// return max right from item/assigned OUs for user
				if (maxOuPermission > Right.None)
					return maxOuPermission;
			}

			// return actual item global right for user
			return globalRight;
		}

		/// <summary>
		/// Same order as GetUserItemRight, but org unit rights come from the given authorization;
		/// whether it was set is not checked here.
		/// </summary>
		public static Right GetUserRight(IAppUser userToCheck, Authorization authorization, Right? maxUserOuRight = default(Right?))
		{
			if (userToCheck == null)
				throw new ArgumentNullException("userToCheck");

			if (authorization == null)
				throw new ArgumentNullException("authorization");

			// if user is owner or user has capability FullAccess
			if (authorization.Global == Right.FullAccess || authorization.OwnerId.Equals(userToCheck.UserId) ||
				userToCheck.HasFunction(CB.FunctionFullDataAccess))
			{
				return Right.FullAccess;
			}

			if (maxUserOuRight.HasValue && maxUserOuRight != Right.None)
					return maxUserOuRight.Value;

			if (authorization.OrganisationUnitsPermissions.Any())
			{
				var maxOuPermission = Right.None;

				// select permissions where user is member of organisation unit (spocitat - prunik)
				foreach (var pair in authorization.OrganisationUnitsPermissions)
				{
					if (!userToCheck.OrganisationUnits.Contains(pair.Key))
						continue;

					// A FullAccess entry returns at once without scanning the rest.
					if (pair.Value == Right.FullAccess)
						return pair.Value;

					if (pair.Value > maxOuPermission)
						maxOuPermission = pair.Value;
				}

				// return max right from item/assigned OUs for user
				if (maxOuPermission > Right.None)
					return maxOuPermission;
			}

			// return actual item global right for user
			return authorization.Global;
		}

		/// <summary>
		/// Any one of requiredFunctions grants full access in place of the full-data-access
		/// function; an empty list grants nothing this way, and a null list makes Any throw
		/// ArgumentNullException.
		/// </summary>
		public static Right GetUserRight(IAppUser userToCheck, Authorization authorization, List<Function> requiredFunctions, Right? maxUserOuRight = default(Right?))
		{
			if (userToCheck == null)
				throw new ArgumentNullException("userToCheck");

			if (authorization == null)
				throw new ArgumentNullException("authorization");

			// if user is owner or user has capability FullAccess
			if (authorization.Global == Right.FullAccess || 
                authorization.OwnerId.Equals(userToCheck.UserId) ||
				requiredFunctions.Any(f => userToCheck.HasFunction(f)))
			{
				return Right.FullAccess;
			}

			if (maxUserOuRight.HasValue && maxUserOuRight != Right.None)
				return maxUserOuRight.Value;

			if (authorization.OrganisationUnitsPermissions.Any())
			{
				var maxOuPermission = Right.None;

				// select permissions where user is member of organisation unit (spocitat - prunik)
				foreach (var pair in authorization.OrganisationUnitsPermissions)
				{
					if (!userToCheck.OrganisationUnits.Contains(pair.Key))
						continue;

					if (pair.Value == Right.FullAccess)
						return pair.Value;

					if (pair.Value > maxOuPermission)
						maxOuPermission = pair.Value;
				}

				// return max right from item/assigned OUs for user
				if (maxOuPermission > Right.None)
					return maxOuPermission;
			}

			// return actual item global right for user
			return authorization.Global;
		}
	}
}
