/*
 * Maps the kind of object a link points to onto a learning item type. One switch gives each listed
 * linked object type a fixed item type and sends everything else to Unknown, so callers can treat
 * forums, news and similar objects as non-items.
 */
using Veldabex.Core.Enums;

namespace Veldabex.BizObjects.Linker
{
    public static class LinkedObjectTypeConverter
    {
        /// <summary>
        /// The item type of a linked learning item; ItemType.Unknown for objects that are no items
        /// (forums, news, topic areas ...).
        /// </summary>
        public static ItemType GetItemType(LinkedObjectType linkedObjectType)
        {
            switch (linkedObjectType)
            {
                // A learning program corresponds to ItemType.ContentTheme, not to a type named
                // after programs.
                case LinkedObjectType.LearningProgram:
                    return ItemType.ContentTheme;
                case LinkedObjectType.Test:
                    return ItemType.Test;
                case LinkedObjectType.Poll:
                    return ItemType.Poll;
                case LinkedObjectType.Training:
                    return ItemType.Training;
                // A training title corresponds to ItemType.Product.
                case LinkedObjectType.TrainingTitle:
                    return ItemType.Product;
                case LinkedObjectType.Module:
                    return ItemType.Module;
                case LinkedObjectType.Document:
                    return ItemType.Document;
                case LinkedObjectType.Link:
                    return ItemType.Link;
                case LinkedObjectType.Video:
                    return ItemType.Video;
                case LinkedObjectType.EduOffer:
                    return ItemType.EduOffer;
                // Any linked object type not listed above, including values added to the enum
                // later, falls through to Unknown rather than throwing.
                default:
                    return ItemType.Unknown;
            }
        }
    }
}
