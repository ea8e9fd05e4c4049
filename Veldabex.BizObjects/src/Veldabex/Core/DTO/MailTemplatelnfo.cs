using System;
using Veldabex.Core.Enums;

namespace Veldabex.Core.DTO
{
    /// <summary>
    /// A base mail template or one of its variants, as listed for selection.
    /// </summary>
    public class MailTemplatelnfo
    {
        public Guid Id { get; set; }
        public string CodeKey { get; set; }
        public string Name { get; set; }
        public string NameOrCodeKey { get; set; }
        public bool IsVariantTemplate { get; set; }
        public MailTemplateVariantType? VariantType { get; set; }
    }
}
