using System;
using System.Collections.Generic;
using System.Linq;
using Veldabex.Core;
using Veldabex.Core.Enums;

namespace Veldabex.BizObjects.Authorization
{
	/// <summary>
	/// Access model of an item: global right, owner and per-org-unit rights. Rights are compared by
	/// order, so a higher right satisfies a lower requirement.
	/// </summary>
	[Serializable]
	public sealed class Authorization
	{
		/// <summary>
		///   to check authorization is set, reduces comparing to (Owner = 0, Global = None,
		///   OU = 0 count)
		/// </summary>
		private bool _hasValue;

		/// <summary>
		/// Gets or sets the right given to everyone, without any restrictions
		/// </summary>
		public Right Global
		{
			get { return _global; }
			set { _global = value; }
		}
		/// <summary>
		/// FullAccess only stays for DefaultAuthorization; the hasValue constructor resets it to
		/// None.
		/// </summary>
		private Right _global = Right.FullAccess;

		/// <summary>
		/// Gets or sets permissions given to organization units
		/// </summary>
		public Dictionary<Guid, Right> OrganisationUnitsPermissions
		{
			get
			{
				return _organisationUnitsPermissions;
			}
			set
			{
				// Assigning null clears the current dictionary rather than storing null.
				if (value != null)
					_organisationUnitsPermissions = value;
				else
				{
					_organisationUnitsPermissions.Clear();
				}
			}
		}
		private Dictionary<Guid, Right> _organisationUnitsPermissions = new Dictionary<Guid, Right>();

		/// <summary>
		/// Person who is owner of the item
		/// </summary>
		public int OwnerId { get; set; }

		/// <summary>
		///   to change person (owner of item), user UCI
		/// </summary>
		public int NewOwnerId { get; set; }

		/// <summary>
		/// Returns a new instance each time with _hasValue false, so IsActionAuthorized denies
		/// every action despite Global being FullAccess.
		/// </summary>
		public static Authorization DefaultAuthorization
		{
			get { return new Authorization(); }
		}

		private Authorization()
		{
		}

		#region ctors

		public Authorization(bool hasValue)
		{
			_hasValue = hasValue;
			Global = Right.None;
		}

		public Authorization(Right global, int ownerId, Dictionary<Guid, Right> ouPermissions)
		{
			_global = global;
			OwnerId = ownerId;
			_organisationUnitsPermissions = ouPermissions;
			_hasValue = true;
		}

		#endregion

		/// <summary>
		/// Checks if current user can perform desired action
		/// </summary>
		/// <param name="user">current user</param>
		/// <param name="rightsRequired">desired right</param>
		/// <returns>true- user has sutable right</returns>
		public bool IsActionAuthorized(AppUser user, Right rightsRequired)
		{
			// An unset authorization denies everything, even to the owner.
			if (!_hasValue)
				return false;

			if (OwnerId.Equals(user.UserId) || Global >= rightsRequired)
				return true;

			// One org unit the user belongs to with a sufficient right is enough.
			foreach (var pair in OrganisationUnitsPermissions)
			{
				if (user.OrganisationUnits.Contains(pair.Key)) // user is OU's member
				{
					if (pair.Value >= rightsRequired)
						return true;
				}
			}

			return false;
		}

		public static void SetInitialAuthorizationValues(IAuthorized authorizedObject, AppUser appUser)
		{
			if (authorizedObject == null)
				throw new ArgumentNullException("authorizedObject");

			if (appUser == null)
				throw new ArgumentNullException("appUser");

			authorizedObject.Authorization = AuthorizationHelper.GetAuthorizationDefaultForOwnerUser(appUser,
				authorizedObject.OrgUnitRightDefaultValue, authorizedObject.GlobalRightDefaultValue);
			// When the related item gives no global right, the item takes the related item's
			// authorization in place of the owner default.
			if (authorizedObject is IRelatedAuthorization authorizedObjectRelated)
			{
				if (
					    authorizedObjectRelated.Authorization != null &&
					    authorizedObjectRelated.GetRelatedGlobalRight(appUser) == Right.None
				    )
				{
					authorizedObjectRelated.TakeAuthorizationOfRelatedItem(appUser);
				}
			}
		}

		#region priv methods

		/// <summary>
		/// Keeps entries of the first dictionary whose keys occur in the second; values come from
		/// the first, e.g. {A:r1, B:r2} and {B:r3, C:r4} give {B:r2}.
		/// </summary>
		public static Dictionary<Guid, Right> GetIntersectionOfItemOUsRights(
			Dictionary<Guid, Right> authorizationModelOUs,
			Dictionary<Guid, Right> relatedAuthorizationModel)
		{
			var commonKeys = new HashSet<Guid>(authorizationModelOUs.Keys);
			commonKeys.IntersectWith(relatedAuthorizationModel.Keys);

			return authorizationModelOUs
				.Where(x => commonKeys.Contains(x.Key))
				.ToDictionary(item => item.Key, item => item.Value);
		}

		#endregion

	}
}
