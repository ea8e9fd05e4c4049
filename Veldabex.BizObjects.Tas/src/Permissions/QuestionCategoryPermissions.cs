using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

using Veldabex.BizObjects.Tas.Categories;
using Veldabex.BizObjects.Tas.DataLayers;
using Veldabex.Core;

namespace Veldabex.BizObjects.Tas.Permissions
{
    /// <summary>
    /// Permissions for a question category, extended with every ancestor's permissions so a
    /// category inherits from its parents.
    /// </summary>
    [Serializable]
    public class QuestionCategoryPermissions : Permissions
    {
        bool _checkQuestionPoolFunctions;
        /// <summary>
        /// Instanziiert und initialisiert die Klasse
        /// </summary>
        /// <param name="dl">Zugriff auf die Datenhaltung</param>
        /// <param name="cat">Kategorie, von der Berechtigungen gelesen werden sollen</param>
        /// <param name="checkQuestionPoolFunctions">Berechtigung, um Categorien (z.b. beim Kopieren oder Neuanlegen) zu testen</param>
        public QuestionCategoryPermissions(DataLayer dl, QuestionCategory cat, bool checkQuestionPoolFunctions)
            : base(dl, cat != null ? cat.Id : Guid.Empty)
        {
            _checkQuestionPoolFunctions = checkQuestionPoolFunctions;
            if (cat != null)
            {
                // Capture ParentId before cat is reassigned; Parent may not be loaded, so the id
                // is the fallback for fetching it.
                Guid parentCategory = cat.ParentId;
                cat = cat.Parent;
                if (cat == null && parentCategory != Guid.Empty)
                {
                    cat = dl.GetQuestionCategory(parentCategory, new SerializeOptions(false, 0));
                }

                while (cat != null)
                {
                    // Ancestor permissions are loaded with false, unlike the object's own, which
                    // the base constructor loads.
                    LoadPermissions(dl, cat.Id, false);
                    // Parent is often not loaded, so the ancestor is fetched by id; the Id !=
                    // ParentId test stops a category that names itself as parent from looping
                    // forever.
                    if (cat.Parent == null && cat.ParentId != Guid.Empty && cat.Id != cat.ParentId)
                    {
                        cat = dl.GetQuestionCategory(cat.ParentId, new SerializeOptions(false, 0));
                    }
                    else
                    {
                        cat = cat.Parent;
                    }
                }
            }
        }
        /// <summary>
        /// Liste aller Nutzer für die neue Berechtigungen erstellt werden können
        /// Übergebener Nutzer ist ggf selbst enthalten
        /// </summary>
        /// <param name="currentUser">Nutzer der den Eintrag erstellt</param>
        /// <returns></returns>
        public List<UserInfo> GetPermittableUsers(AppUser currentUser, Guid mandatorId, bool withAlwaysPermitted)
        {
            const int superAdminRoleId = 100;
            List<UserInfo> users = new List<UserInfo>();
            Mandator mandator = BOMandator.GetMandator(mandatorId);
            DataTable rolesTable = BORole.Select(0, Guid.Empty);
            foreach (DataRow drRole in rolesTable.Rows)
            {
                bool hasRight = false;
                int roleId = (int)drRole["id"];
                //Haben der SA und alle anderen, die gerechte haben, die Berechtigung zur QeustioncategoryPr
                if (roleId == superAdminRoleId
                    || (mandator != null && mandator.RoleFunctionGrid.GetRightByRoleIDAndFunctionShortcut(roleId, Veldabex.Core.Enums.Function.CanManageQuestionCategoryPermissionsAtQuestionPool.ToString())))
                    hasRight = true;

                // Roles that already hold the manage right are skipped unless withAlwaysPermitted
                // is set, since their users are permitted anyway; only roles with some question
                // management function are listed.
                if ((!hasRight || withAlwaysPermitted) && BORole.HasRoleAnyQuestionManagementFunction(roleId, mandatorId))
                {
                    int iNumRowsTotal = 0;
                    // Page 1 with Int32.MaxValue rows and "%" returns all users of the role in one
                    // page; a user with several roles can appear more than once.
                    DataTable usersTable = BOUser.GetUsers(mandatorId, currentUser, BOUser.SortSpec.LastNameAsc, 1, Int32.MaxValue, "%", null, roleId, null, ref iNumRowsTotal);
                    foreach (DataRow drUser in usersTable.Rows)
                    {
                        int userId = (int)drUser["user_id"];
                        // Display name is "last, first (login)".
                        string userName = String.Format("{0}, {1} ({2})", drUser["lastName"].ToString(), drUser["firstName"].ToString(), drUser["loginName"].ToString());
                        users.Add(new UserInfo(userId, userName));
                    }
                }
            }
            return users;
        }

        public override List<UserInfo> GetPermittableUsers(AppUser currentUser, Guid mandatorId)
        {
            return GetPermittableUsers(currentUser, mandatorId, false);
        }
        
        /// <summary>
        /// Testet, ob für einen Nutzer Berechtigungen vorhanden sind
        /// 
        /// Falls für ein Objekt keine Berechtigungen vorhanden sind, werden diese in der Hierarchie 
        /// nach oben verfolgt bis entweder eine Berechtigung oder das Ende der Hierarchie erreicht ist.
        /// 
        /// Für Nutzer mit dem SuperAdmin Rang kann nicht verweigert werden
        /// </summary>
        /// <param name="userId">Nutzer für den die Berechtigung geprüft werden soll</param>
        /// <param name="checkUpToRoot">Gibt an, ob die Hierarchie nach oben zum Prüfen verwendet werden soll</param>
        /// <returns></returns>
        public override bool IsUserPermitted(int userId, Guid mandatorId, bool checkUpToRoot, bool checkDown)
        {
            // Platform admins are always permitted and cannot be denied.
            if (BORole.IsPlattformAdmin(userId, mandatorId))
                return true;

            Mandator mandator = BOMandator.GetMandator(mandatorId);

            DataRow[] userRoles = BORole.Select(userId, mandatorId).Select();
            // Only the highest role id is checked against the grid; a user with no role in the
            // mandator falls through to the base check.
            int maxRoleId = userRoles.Length > 0 ? userRoles.Max(x => (int)x["id"]) : 0;

            if (userRoles.Length > 0 && mandator.RoleFunctionGrid.GetRightByRoleIDAndFunctionShortcut(maxRoleId, Veldabex.Core.Enums.Function.CanManageQuestionCategoryPermissionsAtQuestionPool.ToString()))
                return true;

            return base.IsUserPermitted(userId, mandatorId, checkUpToRoot, checkDown);
        }

        protected override void OnAfterSavePermissions(DataLayer dl, Guid objectId, int userId)
        {
            QuestionCategory childCategory = dl.GetQuestionCategory(objectId, new SerializeOptions(false, 0));
            if (childCategory == null)
            {
                return;
            }

            if (!(childCategory is QuestionCategorySeminar))
            {
                // Seminar categories do not propagate to their parent; the child counts as
                // permitted if the user has it there or below (checkDown).
                UpdateParentAllowedAtChildren(dl, childCategory.ParentId, objectId, userId, IsUserPermitted(userId, childCategory.MandatorId, false, true));
            }

            // Explicit child permissions become redundant once this category is saved, so they are
            // deleted.
            RemovePermissionObjectInAllChildren(dl, objectId, userId);
        }

        /// <summary>
        /// Methode um nach änderungen ggf den AllowedAtChildren-Bool einer Kateogiregruppe zu ändern
        /// </summary>
        /// <param name="dl"></param>
        /// <param name="parentCategoryId"></param>
        /// <param name="childCategoryId"></param>
        /// <param name="userId"></param>
        protected void UpdateParentAllowedAtChildren(DataLayer dl, Guid parentCategoryId, Guid childCategoryId, int userId, bool allowedAtChildren)
        {
            //Parent womit der AllowedAtChildren-Bool bearbeitet werden soll
            //loada Parent für den gegegben ChildCat
            QuestionCategory parentCategory = dl.GetQuestionCategory(parentCategoryId, new SerializeOptions(false, 1));
            if (parentCategory == null)
            {
                return;
            }

            //Variablen die zum testen gebraucht werden
            //Objekt mit bool-Werten
            DataLayer.PermissionInfo parentCategoryPermission = dl.GetPermission(parentCategoryId, userId);
            //Rekursiver abbruch?
            if (parentCategoryPermission == null)
            {
                // No parent entry and nothing allowed below: nothing to record, and ancestors need
                // no change either.
                if (!allowedAtChildren)
                    return;
                else
                {
                    // Creates a parent entry that is not allowed itself but marks allowance
                    // somewhere below it.
                    dl.SavePermission(parentCategoryId, userId, false, true);
                }
            }
            else
            {
                //Wenn Kind nicht permitted, alle neu nachladen, alle fragen
                if (!allowedAtChildren)
                {
                    // The changed child lost access, so the flag stays set only if a sibling is
                    // still allowed itself or below.
                    foreach (QuestionCategory category in parentCategory.Children)
                    {
                        if (category.Id != childCategoryId)
                        {
                            DataLayer.PermissionInfo categoryPermission = dl.GetPermission(category.Id, userId);
                            if (categoryPermission != null)
                                allowedAtChildren |= (categoryPermission.Allowed == true || categoryPermission.AllowedAtChildren == true);
                        }
                    }
                }

                // Flag unchanged means ancestors are already consistent, so recursion stops here.
                if (parentCategoryPermission.AllowedAtChildren == allowedAtChildren)
                {
                    return;
                }

                dl.SavePermission(parentCategoryId, userId, parentCategoryPermission.Allowed, allowedAtChildren);
                // For the grandparent, this parent counts as allowed below if it is allowed
                // itself.
                allowedAtChildren |= parentCategoryPermission.Allowed;
            }
            // Recursion walks up until a seminar category, a missing parent or an unchanged flag
            // is reached.
            if (!(parentCategory is QuestionCategorySeminar))
            {
                UpdateParentAllowedAtChildren(dl, parentCategory.ParentId, parentCategoryId, userId, allowedAtChildren);
            }
        }

        /// <summary>
        /// Methode die, die entfernten Childeren dazu bringt ihre vorhandenen Berechtigungen physikalisch löschen, falls sie etwas am ParentCat geändert haben
        /// </summary>
        /// <param name="dl"></param>
        /// <param name="objectId"></param>
        /// <param name="userId"></param>
        protected void RemovePermissionObjectInAllChildren(DataLayer dl, Guid objectId, int userId)
        {
            QuestionCategory parentCategory = dl.GetQuestionCategory(objectId, new SerializeOptions(false, 1));
            if (parentCategory == null)
            {
                return;
            }
            //Dl-function, die für die kategorie eine physikalische Löschung der Berechtigung durchführt

            foreach (QuestionCategory category in parentCategory.Children)
            {
                // Descends only where a permission was actually deleted; branches without one are
                // left alone.
                if (dl.DeleteTasPermissionPhysical(category.Id, userId))
                {
                    RemovePermissionObjectInAllChildren(dl, category.Id, userId);

                }
            }
        }
    }
}
