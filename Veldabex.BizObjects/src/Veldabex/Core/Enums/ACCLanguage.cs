namespace Veldabex.Core.Enums
{
    /// <summary>
    /// The language codes that links carry ("lang=de"), by the Windows locale id of the language.
    /// </summary>
    public enum ACCLanguage
    {
        cs = 1029,
        de = 1031,
        en = 1033,
        es = 1034,
        fr = 1036,
        it = 1040,
        nl = 1043,
        pl = 1045
    }
}
