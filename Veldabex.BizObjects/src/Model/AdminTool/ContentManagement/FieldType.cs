namespace Veldabex.BizObjects.Model.AdminTool.ContentManagement
{
    /// <summary>
    /// The kind of user field a condition tests, as stored in its fieldType column; it decides the
    /// cast of custom attributes and whether a value is quoted.
    /// </summary>
    public enum FieldType
    {
        Unknown = 0,
        String = 1,
        Number = 2,
        Date = 3,
        Boolean = 4,
        Guid = 5,
        Assignment = 6
    }
}
