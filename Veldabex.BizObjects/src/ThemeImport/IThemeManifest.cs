using System;
using Veldabex.Web.Model.AdminTool.ContentManagement;

namespace Veldabex.BizObjects.ThemeImport
{
    /// <summary>
    /// A course package's manifest of one kind: read (Parse), its metadata saved for a theme or
    /// loaded back, and a theme's model filled from it.
    /// </summary>
    public interface IThemeManifest
    {
        BOThemeManifest.ManifestType ManifestType { get; }
        int? CreditPoints { get; }
        int? EducationTimeMinutes { get; }
        string LearningContent { get; }
        double? LearningDuration { get; }
        string LearningObjective { get; }
        string WbtVersion { get; }
        string ValidationError { get; }
        string Description { get; }
        string Identifier { get; }
        string Title { get; }
        string ManifestFilePath { get; }
        string CreateDate { get; }
        string Author { get; }
        string SaveVersion { get; }
        string ManifestInformation { get; }
        OperationResult Parse();
        OperationResult LoadMetaData(Guid themeGuid);
        OperationResult SaveMetaData(Guid themeGuid, string themeTitle, BOTheme.TrackableHandling? trackableHandling);
        OperationResult PopulateModel(ThemeModel model);
    }
}
