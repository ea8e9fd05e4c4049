/*
 * Maps a MailPlaceholderFormatterTypes value to a new formatter bound to the given resource
 * lookup; each call makes a fresh instance.
 */
using System;

namespace Veldabex.BizObjects.Mail.PlaceholderFormatters
{
    /// <summary>
    /// Makes the placeholder formatter of a type.
    /// </summary>
    public static class PlaceholderFormatterFactory
    {
        public static IPlaceholderFormatter GetPlaceholderFormatter(MailPlaceholderFormatterTypes type, ResourceStringFormat resourceStringFormat)
        {
            switch (type)
            {
                case MailPlaceholderFormatterTypes.DateRangePlaceholderFormatter:
                    return new DateRangePlaceholderFormatter(resourceStringFormat);
                default:
                    // Reached only by a value outside the enum's named members, such as an integer
                    // cast to the enum.
                    throw new ArgumentOutOfRangeException(nameof(type), type, null);
            }
        }
    }
}
