using System;
using System.Collections.Generic;
using Veldabex.BizObjects.Tas.DataLayers;
using Veldabex.Core;

namespace Veldabex.BizObjects.Tas.Permissions
{
    /// <summary>
    /// The users' permissions on an object of the question bank, with those of its ancestors
    /// where a subclass loads them. An entry says whether the user is permitted on the object and
    /// whether somewhere below it.
    /// </summary>
    [Serializable]
    public class Permissions
    {
        private readonly Guid _objectId;

        /// <summary>
        /// The entries of the object itself first, then those of each ancestor, nearest first.
        /// </summary>
        private readonly List<List<DataLayer.PermissionInfo>> _levels = new List<List<DataLayer.PermissionInfo>>();

        public Permissions(DataLayer dl, Guid objectId)
        {
            _objectId = objectId;
            LoadPermissions(dl, objectId, true);
        }

        public Permissions(DataLayer dl, Questions.Question question) : this(dl, question.Id)
        {
        }

        public Guid ObjectId
        {
            get { return _objectId; }
        }

        /// <summary>
        /// Adds the entries of an object: with own, those of the object itself (they are checked
        /// first); otherwise those of the next ancestor.
        /// </summary>
        protected void LoadPermissions(DataLayer dl, Guid objectId, bool own)
        {
            List<DataLayer.PermissionInfo> infos = objectId == Guid.Empty ? new List<DataLayer.PermissionInfo>() : dl.GetPermissions(objectId);
            if (own)
            {
                _levels.Insert(0, infos ?? new List<DataLayer.PermissionInfo>());
            }
            else
            {
                _levels.Add(infos ?? new List<DataLayer.PermissionInfo>());
            }
        }

        /// <summary>
        /// The users who may be given a permission on the object: those with an entry on it.
        /// </summary>
        public virtual List<UserInfo> GetPermittableUsers(AppUser currentUser, Guid mandatorId)
        {
            List<UserInfo> users = new List<UserInfo>();
            foreach (DataLayer.PermissionInfo info in _levels[0])
            {
                AppUser user = AppUser.Get(info.UserId, false);
                users.Add(new UserInfo(info.UserId, user != null ? user.FullName : info.UserId.ToString()));
            }
            return users;
        }

        /// <summary>
        /// Whether the user's permission entries permit (see HasPermission); subclasses add the
        /// roles that are always permitted.
        /// </summary>
        public virtual bool IsUserPermitted(int userId, Guid mandatorId, bool checkUpToRoot, bool checkDown)
        {
            return HasPermission(userId, checkUpToRoot, checkDown);
        }

        /// <summary>
        /// Decided by the user's nearest entry: the object's own, then (with checkUpToRoot) the
        /// ancestors' up to the root. An entry permits when it is allowed, or, with checkDown on
        /// the object's own entry, when the user is allowed somewhere below. No entry: not
        /// permitted.
        /// </summary>
        public bool HasPermission(int userId, bool checkUpToRoot, bool checkDown)
        {
            for (int level = 0; level < _levels.Count; level++)
            {
                if (level > 0 && !checkUpToRoot)
                {
                    break;
                }
                foreach (DataLayer.PermissionInfo info in _levels[level])
                {
                    if (info.UserId == userId)
                    {
                        return info.Allowed || (checkDown && level == 0 && info.AllowedAtChildren);
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Stores the user's permission on the object (keeping whether the user is permitted
        /// below it) and lets the subclass bring the tree in line.
        /// </summary>
        public void SavePermission(DataLayer dl, int userId, bool permitted)
        {
            DataLayer.PermissionInfo current = dl.GetPermission(_objectId, userId);
            dl.SavePermission(_objectId, userId, permitted, current != null && current.AllowedAtChildren);
            OnAfterSavePermissions(dl, _objectId, userId);
        }

        protected virtual void OnAfterSavePermissions(DataLayer dl, Guid objectId, int userId)
        {
        }
    }
}
