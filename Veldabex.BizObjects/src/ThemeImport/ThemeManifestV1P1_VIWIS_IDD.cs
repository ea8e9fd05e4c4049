using System;
using System.Collections.Generic;

namespace Veldabex.BizObjects.ThemeImport
{
    /// <summary>
    /// Manifest reader for content packages 1.1 that carry the VIWIS INS IDD metadata: read as
    /// V1P1, with the package's SAVE version from that metadata.
    /// </summary>
    public class ThemeManifestV1P1_VIWIS_IDD : ThemeManifestV1P1, IThemeManifest
    {
        public ThemeManifestV1P1_VIWIS_IDD(IManifestValidator manifestValidator, string manifestFilePath, LangStringParser langStringParser,
            Func<string, string> stringLocaliser, Dictionary<string, string> reverseLearningContentMapping)
            : base(manifestValidator, manifestFilePath, langStringParser, stringLocaliser, reverseLearningContentMapping)
        {
        }

        public new BOThemeManifest.ManifestType ManifestType => BOThemeManifest.ManifestType.V1P1_VIWIS;

        public new string SaveVersion => BOThemeManifest.GetSAVEversion(ManifestFilePath);
    }
}
