namespace Veldabex.Application
{
    /// <summary>
    /// The German federal states, for which public holidays differ.
    /// </summary>
    public enum FederalState
    {
        BadenWuerttemberg,
        Bavaria,
        Berlin,
        Brandenburg,
        Bremen,
        Hamburg,
        Hesse,
        MecklenburgWesternPomerania,
        LowerSaxony,
        NorthRhineWestphalia,
        RhinelandPalatinate,
        Saarland,
        Saxony,
        SaxonyAnhalt,
        SchleswigHolstein,
        Thuringia
    }
}
