namespace Veldabex.BizObjects.Mapper.PrintTemplates
{
    /// <summary>
    /// Turns a source object into the print model that the print template TemplateCodeName binds
    /// to (see BOPrintTemplates.RenderTemplate).
    /// </summary>
    public interface IPrintMapper
    {
        string TemplateCodeName { get; }

        object Map<TSource>(TSource source);
    }
}
