/*
 * Looks up the configured right for an item type at an authorization level. It tries the type's
 * own key, then the all-item-types key, and finally returns Read.
 */
using System;
using Veldabex.Core.Enums;

namespace Veldabex.BizObjects.Configuration
{
    public class ItemTypeAccessRight
    {
        private Func<string, string> _resource;

        public ItemTypeAccessRight(Func<string, string> resource)
        {
            _resource = resource;
        }
        /// <summary>
        /// To get the configured right for a specific itemtype and role level
        /// </summary>
        /// <param name="entryType"></param>
        /// <param name="level"></param>
        /// <returns></returns>
        public Right GetItemTypeAccessRight(ItemType? entryType, AuthorizationLevel level)
        {
            int value;
            // A null type is looked up directly under the all-item-types key.
            if (entryType == null)
            {
                entryType = ItemType.AllItemTypes;
            }

            // Both names come from enum ToString, so level L and type T give the key
            // "AdminTool.Components.ItemAuthorization.L.T".
            var modifiedKey = String.Format("AdminTool.Components.ItemAuthorization.{0}.{1}", level.ToString(), entryType.ToString());
            // A missing or non-integer value triggers one recursive call with AllItemTypes. That
            // call cannot recurse again, because its type already is AllItemTypes.
            if (!int.TryParse(_resource(modifiedKey), out value)) 
                if (entryType != ItemType.AllItemTypes)
                {
                    entryType = ItemType.AllItemTypes;
                    return GetItemTypeAccessRight(entryType, level);
                }
                else
                {
                    return Right.Read;
                }
            // The parsed integer is cast directly, so "2" yields (Right)2.
            return (Right) value;
        }
    }
}
