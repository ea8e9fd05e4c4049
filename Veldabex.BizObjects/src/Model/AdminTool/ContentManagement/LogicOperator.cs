namespace Veldabex.BizObjects.Model.AdminTool.ContentManagement
{
    /// <summary>
    /// How the conditions and child nodes of a query tree node are joined; the name is written
    /// into the SQL as it stands.
    /// </summary>
    public enum LogicOperator
    {
        and,
        or
    }
}
