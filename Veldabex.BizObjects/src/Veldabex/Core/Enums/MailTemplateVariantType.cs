namespace Veldabex.Core.Enums
{
    /// <summary>
    /// Kind of a mail template variant (tinyint column variantType); base templates have none.
    /// </summary>
    public enum MailTemplateVariantType
    {
        StandardVariant = 0,
        OrganisationUnitVariant = 1
    }
}
