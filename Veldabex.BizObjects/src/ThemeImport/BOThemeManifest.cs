/*
 * Detects which kind of IMS content-package manifest (imsmanifest.xml) a theme folder holds, and
 * writes the imported theme's course structure and metadata through stored procedures.
 * GetThemeManifestFromFile builds the file path under the mandator's material folder, classifies
 * the root element with GetManifestType, and returns the matching IThemeManifest implementation.
 * GetManifestType and GetSAVEversion both read only the manifest root and its first metadata
 * element with a forward-only reader, and both use GetViwisIddSaveString for that element. Each
 * database writer opens its own DbAccess for a single stored procedure call. Three lookup
 * dictionaries are loaded from the database on first access and never reset by this class.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Xml;
using System.Xml.Linq;
using System.Xml.XPath;

namespace Veldabex.BizObjects.ThemeImport
{
    using DataAccess = Veldabex.DataAccess;

    /// <summary>
    /// Holds only static members, so all callers share the cached lookup dictionaries.
    /// </summary>
    public class BOThemeManifest
    {
        /// <summary>
        /// The most verbose manifest type we've encountered. Note the below should
        /// be ordered by preference, i.e:
        ///     
        ///         V1P0 <<< V1P1 <<< VIWIS_V1P1
        ///     
        /// The VIWIS versions include the legacy versions, e.g. continuing to allow
        /// IMSCP V1.1 and so on for old versions, e.g. VIWIS IMSCP V1.0.
        /// </summary>
        public enum ManifestType
        {
            /// <summary>
            /// Returned when the root is not a manifest element or its namespace is not recognised;
            /// GetThemeManifestFromFile throws for this value.
            /// </summary>
            NONE,
            V1P0_VIWIS,
            V1P1,
            V1P1_VIWIS,
        }

        /// <summary>
        /// Shared by all static methods; used here only for debug tracing of structure writes.
        /// </summary>
        private static readonly log4net.ILog Log = log4net.LogManager.GetLogger(typeof(BOThemeManifest));
        /// <summary>
        /// Metadata name to id map from sp_GetMetaData; stays null until LomIds is first read.
        /// </summary>
        private static Dictionary<string, Guid> _lomIds;
        /// <summary>
        /// Manifest tag to id map from sp_GetManifestTags; stays null until ManifestTags is first
        /// read.
        /// </summary>
        private static Dictionary<string, Guid> _manifestTags;
        /// <summary>
        /// IMS language code to numeric language id map from sp_GetIMSLanguages; stays null until
        /// ImsLanguages is first read.
        /// </summary>
        private static Dictionary<string, Int32> _imsLanguages;

        /// <summary>
        ///     Returns the manifest found with the {importPath} relative to the mandator material folder.
        /// </summary>
        /// <param name="appUser"></param>
        /// <param name="importPath"></param>
        /// <returns></returns>
        public static IThemeManifest GetThemeManifestFromFile(AppUser appUser, string importPath, string schemaParentPath)
        {
            // Builds the absolute manifest path, e.g. import path "\themes\abc" becomes "<material
            // folder>\themes\abc\imsmanifest.xml" on Windows.
            var fileSystemManifestPath = GetManifestFileSystemPath(importPath, appUser.Mandator.Id);

            // Opens the file to classify it, so a missing manifest throws here from File.Open
            // before any parser is built.
            var manifestType = GetManifestType(fileSystemManifestPath);

            // Every parser gets the user's two-letter language, their culture and a localised text
            // used for entries that cannot be resolved.
            var langStringParser =
                    new LangStringParser(appUser.CultureInfo.TwoLetterISOLanguageName, appUser.CultureInfo, appUser.ResourceString("ThemaImportUnknownEntry"));

            // The V1P0 parser is the only one built without a schema validator or the mandator's
            // reverse content mapping.
            if (manifestType == ManifestType.V1P0_VIWIS)
                return new ThemeManifestV1P0(fileSystemManifestPath, langStringParser, appUser.ResourceString);

            // Both V1P1 variants validate against schemas found below schemaParentPath.
            if (manifestType == ManifestType.V1P1)
                return new ThemeManifestV1P1(new ImsManifestValidator(schemaParentPath), fileSystemManifestPath, langStringParser, appUser.ResourceString, appUser.Mandator.ReverseLearningContentMapping);

            if (manifestType == ManifestType.V1P1_VIWIS)
                return new ThemeManifestV1P1_VIWIS_IDD(new ImsManifestValidator(schemaParentPath), fileSystemManifestPath, langStringParser, appUser.ResourceString, appUser.Mandator.ReverseLearningContentMapping);

            // Reached only for ManifestType.NONE, since every other enum value has a branch above.
            throw new Exception(string.Format("Could not find matching IThemeManifest for manifest file at path '{0}'", fileSystemManifestPath));
        }

        private static string GetManifestFileSystemPath(string sThemePath, Guid mandatorId)
        {
            // The import path is appended directly to the material folder with no separator
            // inserted between them, so one of the two must supply it; only the file name gets an
            // explicit separator.
            return String.Format("{0}{1}{2}imsmanifest.xml", BOTheme.GetMaterialFolderAsUnc(mandatorId), sThemePath, Path.DirectorySeparatorChar);
        }

        #region Public Function

        /// <summary>
        /// Compares after ToLower, so "Exercise" and "EXAM" match; any other value changes nothing,
        /// and a null value throws. Mastery score is always passed as null here.
        /// </summary>
        public static void ConditionallyUpdateThemeStructure(Guid themeID, string manfifestIdentifier, string learningResourceType)
        {
            if (learningResourceType.ToLower().Equals("exercise"))
            {
                UpdateCourseStructure(themeID, manfifestIdentifier, null, true, null);
            }
            if (learningResourceType.ToLower().Equals("exam"))
            {
                UpdateCourseStructure(themeID, manfifestIdentifier, null, null, true);
            }
        }

        /// <summary>
        /// Create a catalog entry.
        /// </summary>
        public static void CreateCatalogEntry(Guid uidMDItem, string sCatalogName, string sCatalogEntry)
        {
            // Both catalog strings are declared as VarChar of size 50.
            var parameters = new List<SqlParameter> {
                new SqlParameter("@uidIndexItem", SqlDbType.UniqueIdentifier){ Value=uidMDItem },
                new SqlParameter("@vchCatalogName", SqlDbType.VarChar, 50) { Value=sCatalogName },
                new SqlParameter("@vchCatalogEntry", SqlDbType.VarChar, 50) { Value=sCatalogEntry }
                };

            // The connection is disposed right after the single procedure call, even if it throws.
            using (var dbAccess = new DataAccess.DbAccess())
            {
                dbAccess.Execute("sp_NewIMSCatalogEntry", parameters);
            }
        }

        /// <summary>
        /// Maps an IMS language code to a numeric language id, falling back to nDefaultLang for
        /// null, empty or unknown codes.
        /// </summary>
        public static Int32 GetIMSLanguage(string sLang, Int32 nDefaultLang)
        {
            if (string.IsNullOrEmpty(sLang))
                return nDefaultLang;
            // The two bare codes "de" and "en" return fixed ids without touching the database; a
            // regional code such as "en-GB" does not match here and goes on to the lookup.
            switch (sLang.ToLower())
            {
                case "de":
                    return 1031;
                case "en":
                    return 1033;
            }

            // Convert all underscores into dashes for the purposes of comparison against the database contents
            sLang = sLang.Replace("_", "-");

            // First access loads the language table from the database; the dictionary ignores
            // case, so "en_gb" becomes "en-gb" and matches a stored "en-GB".
            if (ImsLanguages.ContainsKey(sLang))
            {
                return ImsLanguages[sLang];
            }

            return nDefaultLang;
        }

        /// <summary>
        /// Returns the value whose key's ToString equals sIdentifierRef, or an empty string when
        /// the reference is empty or no key matches.
        /// </summary>
        public static string GetImsResource(Hashtable htImsResources, string sIdentifierRef)
        {
            string sValue = "";
            if (sIdentifierRef != "")
            {
                // Scans every entry instead of indexing, because the match is made on the key's
                // string form rather than on the key object.
                IDictionaryEnumerator oEnum = htImsResources.GetEnumerator();
                while (oEnum.MoveNext())
                {
                    if (oEnum.Key.ToString() == sIdentifierRef)
                    {
                        sValue = oEnum.Value.ToString();
                        break;
                    }
                }
            }

            return sValue;
        }

        /// <summary>
        /// Returns Guid.Empty when the name is unknown, since TryGetValue leaves the out value at
        /// its default; a null name throws from the dictionary.
        /// </summary>
        public static Guid GetImsMetaDatumID(string sMetaDatum)
        {
            Guid uidKey;

            // Lookup is possible because the method LomIds fills a static dictionary
            LomIds.TryGetValue(sMetaDatum, out uidKey);
            return uidKey;
        }

        /// <summary>
        /// Classifies a manifest from its root element alone; the file must exist, because
        /// File.Open throws otherwise.
        /// </summary>
        public static ManifestType GetManifestType(string sManifestPath)
        {
            Stream fs = null;
            StreamReader sr = null;
            XmlTextReader xt = null;

            try
            {
                // Opened read-only, and the three readers are closed in the finally block on every
                // path, including the early returns.
                fs = File.Open(sManifestPath, FileMode.Open, FileAccess.Read);
                sr = new StreamReader(fs);

                // Use XmlTextReader to parse document, no validation required,
                // we just want the namespace definitions at the manifest node
                xt = new XmlTextReader(sr)
                {
                    WhitespaceHandling = System.Xml.WhitespaceHandling.None,
                    Namespaces = true,
                    XmlResolver = null,
                };

                // .IsStartElement() has an implicit MoveToContent()
                if (!xt.IsStartElement("manifest")) return ManifestType.NONE;

                // Captured while the reader is still on the root, so these are the prefixes
                // declared on or above the manifest element.
                var namespaces = xt.GetNamespacesInScope(XmlNamespaceScope.All);

                // The root namespace is lowercased, so its match is case-insensitive.
                switch (xt.NamespaceURI.ToLower())
                {
                    case "http://www.imsproject.org/xsd/imscp_rootv1p1p2":
                    case "http://www.imsglobal.org/xsd/imscp_rootv1p1p2":
                    case "http://www.imsglobal.org/xsd/imscp_v1p1":
                        // Only a manifest that declares an "ins" prefix and whose first following
                        // element named "metadata" passes GetViwisIddSaveString counts as
                        // V1P1_VIWIS; XNode.ReadFrom consumes that whole element.
                        if (namespaces.ContainsKey("ins") &&
                            xt.ReadToFollowing("metadata") &&
                            GetViwisIddSaveString(XNode.ReadFrom(xt) as XElement).Success)
                        {
                            return ManifestType.V1P1_VIWIS;
                        }

                        // Any failed V1P1_VIWIS check falls out of the switch to plain V1P1.
                        break;

                    // This root namespace alone is enough to mark the older package format.
                    case "x-schema:ims_contentv1p0.xdr":
                        return ManifestType.V1P0_VIWIS;

                    default:
                        // With no recognised namespace, the schema location attribute must equal
                        // "ims_validate.xsd" exactly for V1P0_VIWIS; anything else is NONE.
                        if (xt.GetAttribute("xsi:noNamespaceSchemaLocation") == "ims_validate.xsd")
                            return ManifestType.V1P0_VIWIS;
                        return ManifestType.NONE;
                }

                // Only the IMS CP 1.1 namespaces reach this line, through the break above.
                return ManifestType.V1P1;
            }

            finally
            {
                // Closed in reverse order of creation.
                if (xt != null)
                    xt.Close();
                if (sr != null)
                    sr.Close();
                if (fs != null)
                    fs.Close();
            }
        }

        /// <summary>
        ///     Given the path to a manifest file, detect the VIWIS SAVE version being used for the given content.
        ///     Returns an empty string if version is indeterminate.
        /// </summary>
        public static string GetSAVEversion(string manifestPath)
        {
            // Unlike GetManifestType, a missing file yields an empty string instead of an
            // exception.
            if (!File.Exists(manifestPath))
                return string.Empty;

            Stream fs = null;
            StreamReader sr = null;
            XmlTextReader xt = null;

            try
            {
                fs = File.Open(manifestPath, FileMode.Open, FileAccess.Read);
                sr = new StreamReader(fs);

                xt = new XmlTextReader(sr)
                {
                    WhitespaceHandling = System.Xml.WhitespaceHandling.None,
                    Namespaces = true,
                    XmlResolver = null,
                };

                // .IsStartElement() has an implicit MoveToContent()
                if (!xt.IsStartElement("manifest"))
                    return string.Empty;

                // Read before the reader moves on, so the namespace fallback below still sees the
                // root's declarations after the metadata element has been consumed.
                var namespaces = xt.GetNamespacesInScope(XmlNamespaceScope.All);

                // Use the INS structure metadata to deduce SAVE version
                if (namespaces.ContainsKey("ins") && xt.ReadToFollowing("metadata"))
                {
                    // A valid INS structure wins and returns a string such as "VIWIS IDD 3.0"; an
                    // invalid one falls through to the namespace check.
                    var ins = GetViwisIddSaveString(XNode.ReadFrom(xt) as XElement);

                    if (ins.Success)
                        return ins.Value;
                }


                //
                // INS Namespaces
                //    http://www.e-learning-versicherungswirtschaft.de/xsd/ins_v1
                //    http://www.e-learning-versicherungswirtschaft.de/xsd/ins_v1p1
                //    http://www.e-learning-versicherungswirtschaft.de/xsd/ins_v2
                //
                var version = 0f;

                // Takes the highest INS namespace declared, so declaration order does not matter:
                // a root declaring both ins_v1 and ins_v2 yields 2.0.
                foreach (var ns in namespaces.Values)
                {
                    switch (ns)
                    {
                        // http://www.e-learning-versicherungswirtschaft.de/xsd/ins_v1
                        case "http://www.e-learning-versicherungswirtschaft.de/xsd/ins_v1":
                            version = Math.Max(version, 1.0f);
                            break;

                        // http://www.e-learning-versicherungswirtschaft.de/xsd/ins_v1p1
                        case "http://www.e-learning-versicherungswirtschaft.de/xsd/ins_v1p1":
                            version = Math.Max(version, 1.1f);
                            break;

                        // http://www.e-learning-versicherungswirtschaft.de/xsd/ins_v2
                        case "http://www.e-learning-versicherungswirtschaft.de/xsd/ins_v2":
                            version = Math.Max(version, 2.0f);
                            break;
                    }
                }

                if (version > 0)
                {
                    // The invariant culture keeps the decimal point, so 1.1 becomes "1.1" even
                    // under a German thread culture; this branch returns only "1.0", "1.1" or
                    // "2.0".
                    return version.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture);
                }

                return string.Empty;
            }

            finally
            {
                if (xt != null) xt.Close();
                if (sr != null) sr.Close();
                if (fs != null) fs.Close();
            }
        }

        /// <summary>
        ///     Given the actual metadata element of the manifest file (using VIWIS tags),
        ///     determine the VIWIS IDD SAVE revision from the INS IDD metadata.
        /// </summary>
        public static Core.Result<string> GetViwisIddSaveString(XElement metadataElement)
        {
            // GetManifestType and GetSAVEversion pass the result of XNode.ReadFrom cast to
            // XElement, so a null reaching here means the reader was not on an element.
            if (metadataElement == null)
                throw new ArgumentNullException(nameof(metadataElement));

            // Binds "ins" to the v3 namespace in a private manager, so the child elements must be
            // in that namespace URI whatever prefix the file itself uses.
            var nsManager = new XmlNamespaceManager(new NameTable());
            nsManager.AddNamespace("ins", "https://www.viwis.de/xsd/ins_v3");

            // The "./" path matches only direct children of the metadata element, and the first
            // match is used.
            var schemaElement = metadataElement.XPathSelectElement("./ins:schema", nsManager);
            // The text must equal "VIWIS INS" exactly, with case and surrounding whitespace
            // counting.
            if (schemaElement == null || schemaElement.Value != "VIWIS INS")
                return Core.Result.Fail<string>($"ins:schema value was '{(schemaElement == null ? "<MISSING>" : schemaElement.Value)}'");

            var versionElement = metadataElement.XPathSelectElement("./ins:schemaversion", nsManager);
            if (versionElement == null || string.IsNullOrEmpty(versionElement.Value))
                return Core.Result.Fail<string>($"ins:schemaversion value was '{(versionElement == null ? "<MISSING>" : versionElement.Value)}'");

            // For a schemaversion text of "1.2", the value is "VIWIS IDD 1.2".
            return Core.Result.Ok<string>($"VIWIS IDD {versionElement.Value}");
        }

        public static Guid FillMetaDataStructure(Guid uidParentID, Guid uidCourseID, Guid uidLomID, Int32 nLangID,
            string sData, string sRefID, Guid uidManifestTag)
        {
            // Overwritten below once the procedure has run; the empty value is returned only if no
            // assignment happens.
            Guid uidRetVal = System.Guid.Empty;
            SqlParameter spOut = new SqlParameter("@uidID", System.Data.SqlDbType.UniqueIdentifier);
            spOut.Direction = ParameterDirection.Output;

            List<SqlParameter> parameters = new List<SqlParameter>();
            // A Guid.Empty parent is sent as a boxed null instead of as a GUID value.
            parameters.Add(new SqlParameter("@uidParent_ID", SqlDbType.UniqueIdentifier)
            {
                Value = (System.Guid.Empty.Equals(uidParentID) ? new Nullable<System.Guid>() : uidParentID)
            });
            parameters.Add(new SqlParameter("@uidCourseID", SqlDbType.UniqueIdentifier) {Value = uidCourseID});
            parameters.Add(new SqlParameter("@uidLomID", SqlDbType.UniqueIdentifier) {Value = uidLomID});
            parameters.Add(new SqlParameter("@intLangID", SqlDbType.Int) {Value = nLangID});
            parameters.Add(new SqlParameter("@nvcData", SqlDbType.NVarChar, 4000) {Value = sData});
            parameters.Add(new SqlParameter("@nvcRefID", SqlDbType.NVarChar, 1000) {Value = sRefID});
            parameters.Add(new SqlParameter("@uidManifestTag", SqlDbType.UniqueIdentifier) {Value = uidManifestTag});
            parameters.Add(spOut);

            using (DataAccess.DbAccess ThisDbAccess = new DataAccess.DbAccess())
            {
                ThisDbAccess.Execute("sp_FillMetaDataStructure", parameters);
                // Read from the local output parameter after Execute; if the procedure leaves it
                // as DBNull, the cast to Guid throws.
                uidRetVal = (Guid) spOut.Value;
            }

            return uidRetVal;
        }

        /// <summary>
        /// Inserts one course-structure node through sp_FillCourseStructure and returns the new
        /// node id.
        /// </summary>
        public static Guid FillCourseStructure(Guid uidParentID, string sTitle, string sIdentifier, bool bVisible, string sHref, int trackable, Guid uidCourseID)
        {
            Guid uidRetVal = System.Guid.Empty;
            SqlParameter spOut = new SqlParameter("@uidID", System.Data.SqlDbType.UniqueIdentifier);
            spOut.Direction = ParameterDirection.Output;

            List<SqlParameter> parameters = new List<SqlParameter>();
            parameters.Add(new SqlParameter("@uidParentID", SqlDbType.UniqueIdentifier)
            {
                Value = (System.Guid.Empty.Equals(uidParentID) ? new Nullable<System.Guid>() : uidParentID)
            });
            parameters.Add(new SqlParameter("@nvcTitle", SqlDbType.NVarChar, 256) { Value=sTitle });
            parameters.Add(new SqlParameter("@nvcIdentifier", SqlDbType.NVarChar, 256) { Value = sIdentifier });
            // The visibility flag travels as a TinyInt of 1 or 0.
            parameters.Add(new SqlParameter("@inyVisible", SqlDbType.TinyInt) { Value = (bVisible ? 1 : 0) });
            parameters.Add(new SqlParameter("@nvcHref", SqlDbType.NVarChar, 2048) { Value = sHref });
            // Same as the parent: Guid.Empty is sent as a boxed null instead of a GUID.
            parameters.Add(new SqlParameter("@uidCourseID", SqlDbType.UniqueIdentifier) { Value = (uidCourseID == System.Guid.Empty ? new Nullable<System.Guid>() : uidCourseID) });
            // Hidden nodes are never trackable: bVisible false with trackable 1 sends 0.
            parameters.Add(new SqlParameter("@trackable", SqlDbType.Int) { Value = (bVisible ? trackable : 0) });
            parameters.Add(spOut);

            using (DataAccess.DbAccess ThisDbAccess = new DataAccess.DbAccess())
            {
                ThisDbAccess.Execute("sp_FillCourseStructure", parameters);
                // The output id is fetched through DbAccess.GetOutParam, once for the log line and
                // once for the return value.
                Log.DebugFormat("Filled course structure: {0} {1}", ThisDbAccess.GetOutParam("@uidID"), sTitle);
                uidRetVal = (Guid)ThisDbAccess.GetOutParam("@uidID");
            }

            return uidRetVal;
        }

        /// <summary>
        ///  Handling of Exercise and Exam courses
        ///  Store packaging information so that index type can be preselected in index tool
        /// </summary>
        /// <param name="themeID"></param>
        /// <param name="manifestIdentifier"></param>
        public static void UpdateCourseStructure(Guid themeID, string manifestIdentifier, int? masteryscore, bool? isExercise = null, bool? isExam = null)
        {
            // Logs every argument, including the nulls for flags the caller did not set.
            Log.DebugFormat("UpdateCourseStructure({0}, {1}, {2}, {3}, {4})", themeID, manifestIdentifier, masteryscore, isExercise, isExam);
            // Each nullable argument is boxed as given, so an unset mastery score or flag reaches
            // the procedure as a null value; the bool flags are declared as Int parameters.
            List<SqlParameter> parameters = new List<SqlParameter>
            {
                new SqlParameter("@themeID", SqlDbType.UniqueIdentifier) {Value = themeID},
                new SqlParameter("@manifestIdentifier", SqlDbType.NVarChar, 256) {Value = manifestIdentifier},
                new SqlParameter("@masteryscore", SqlDbType.Int) {Value = masteryscore},
                new SqlParameter("@isExercise", SqlDbType.Int) {Value = isExercise},
                new SqlParameter("@isExam", SqlDbType.Int) {Value = isExam},
            };

            using (DataAccess.DbAccess ThisDbAccess = new DataAccess.DbAccess())
            {
                ThisDbAccess.Execute("sp_UpdateCourseStructure", parameters);
            }
        }

        public static void UpdateThemeChildCount(Guid theme_id, BOTheme.TrackableHandling? trackableHandling)
        {
            List<SqlParameter> parameters = new List<SqlParameter>
            {
                new SqlParameter("@theme_id", SqlDbType.UniqueIdentifier) {Value = theme_id},
            };

            // Only ChildrenOnly adds the flag; null and every other handling value leave the
            // parameter out of the call.
            if (trackableHandling == BOTheme.TrackableHandling.ChildrenOnly)
            {
                parameters.Add(new SqlParameter("@onlyChildrenTrackable", SqlDbType.Int) {Value = 1});
            }

            using (DataAccess.DbAccess ThisDbAccess = new DataAccess.DbAccess())
            {
                ThisDbAccess.Execute("sp_UpdateThemeChildCount", parameters);
            }
        }

        /// <summary>
        /// Returns the totals minutes represented by an IMSLRM 17-character string
        /// duration value, e.g. "00000000000010500", or null if the parse failed
        /// </summary>
        public static double? GetTotalMinutesFromMetadataDuration(string metadataDuration)
        {
            // Null, wrong length, the all-nines marker and any non-numeric field all give null
            // instead of a number.
            if (metadataDuration == null)
                return null;

            // Verify form with length
            if (metadataDuration.Length != 17)
                return null;

            // The duration is marked as unknown
            if (metadataDuration == "99999999999999999")
                return null;

            //YYYY MM DD hh mm ss mss
            int year, month, day, hour, minute, second, millisecond;

            if (!int.TryParse(metadataDuration.Substring(0, 4), out year))
                return null;

            if (!int.TryParse(metadataDuration.Substring(4, 2), out month))
                return null;

            if (!int.TryParse(metadataDuration.Substring(6, 2), out day))
                return null;

            if (!int.TryParse(metadataDuration.Substring(8, 2), out hour))
                return null;

            if (!int.TryParse(metadataDuration.Substring(10, 2), out minute))
                return null;

            if (!int.TryParse(metadataDuration.Substring(12, 2), out second))
                return null;

            if (!int.TryParse(metadataDuration.Substring(14, 3), out millisecond))
                return null;

            // Years count as 365 days and months as 30, so "00000000013000000" (1 h 30 min) gives
            // 90 and "00000100000000000" (one month) gives 43200.
            var durationSpan = new TimeSpan((365 * year) + (30 * month) + day, hour, minute, second, millisecond);
            return durationSpan.TotalMinutes;
        }

        /// <summary>
        ///     Returns an IMSLRM Metadatum value of duration "99999999999999999" in the case that the parse fails.
        /// </summary>
        public static string GetDurationValue(string duration)
        {
            // The same all-nines marker that GetTotalMinutesFromMetadataDuration rejects, so an
            // unparsable duration reads back as unknown.
            const string notKnown = "99999999999999999";

            var dYears = 0;
            var dMonths = 0;
            var dDays = 0;
            var dHours = 0;
            var dMinutes = 0;
            var dSeconds = 0;
            var dMilliseconds = 0;
            var fraction = false;
            var fractionalSeconds = false;

            // Null or empty input is treated as unknown rather than as zero.
            if (duration == null || duration.Equals(String.Empty))
            {
                return notKnown;
            }

            // Input not starting with 'P' is read as colon-separated fields: two are h:m, three
            // h:m:s and four d:h:m:s, so "1:30" gives 1 hour 30 minutes.
            if (duration[0] != 'P')
            {
                try
                {
                    var values = duration.Split(':');
                    var length = values.GetLength(0);
                    switch (length)
                    {
                        case 2:
                            dHours = int.Parse(values[0]);
                            dMinutes = int.Parse(values[1]);
                            break;
                        case 3:
                            dHours = int.Parse(values[0]);
                            dMinutes = int.Parse(values[1]);
                            dSeconds = int.Parse(values[2]);
                            break;
                        case 4:
                            dDays = int.Parse(values[0]);
                            dHours = int.Parse(values[1]);
                            dMinutes = int.Parse(values[2]);
                            dSeconds = int.Parse(values[3]);
                            break;
                        default:
                            return notKnown;
                    }
                }
                catch
                {
                    // Any int.Parse failure, such as "1:xx", makes the whole duration unknown.
                    return notKnown;
                }
            }
            else
            {
                // Digits accumulate in value until a designator letter assigns and clears it;
                // digits left without a designator at the end are dropped.
                var value = 0;

                // Skip leading 'P'
                for (var iDx = 1; iDx < duration.Length; iDx++)
                {
                    var c = duration[iDx];
                    if (Char.IsDigit(c))
                    {
                        // Number found
                        value = value * 10 + int.Parse(c.ToString());
                    }
                    else
                    {
                        switch (c)
                        {
                            case 'Y':
                                if (fraction)
                                    return notKnown;

                                dYears = value;
                                value = 0;
                                break;

                            // 'M' means months before the 'T' separator and minutes after it, so
                            // "P2M" is two months and "PT2M" two minutes.
                            case 'M':
                                if (!fraction)
                                    dMonths = value;
                                else
                                    dMinutes = value;

                                value = 0;
                                break;

                            case 'D':
                                if (fraction)
                                    return notKnown;

                                dDays = value;
                                value = 0;
                                break;

                            // Marks the switch to the time part; 'H', '.' and 'S' are only
                            // accepted after it, and 'Y' and 'D' only before it.
                            case 'T':
                                fraction = true;
                                value = 0;
                                break;

                            case 'H':
                                if (!fraction)
                                    return notKnown;

                                dHours = value;
                                value = 0;
                                break;

                            // Seconds before the point are stored and the digits after it are read
                            // as a whole number of milliseconds, so "PT1.250S" gives 1 second and
                            // 250 milliseconds.
                            case '.':
                                if (!fraction)
                                    return notKnown;

                                dSeconds = value;
                                value = 0;
                                fractionalSeconds = true;
                                break;

                            case 'S':
                                if (!fraction)
                                    return notKnown;

                                if (fractionalSeconds)
                                    dMilliseconds = value;
                                else
                                    dSeconds = value;

                                value = 0;
                                break;

                            // Any other character, such as a week designator 'W' or a sign, makes
                            // the duration unknown.
                            default:
                                return notKnown;
                        }
                    }
                }
            }
            //Normalize all numbers immedemently, otherwise the string-sorting would fail!
            //See IMS LRM binding specification

            dSeconds += dMilliseconds/1000;
            // Each unit carries its overflow into the next larger one: "PT90M" becomes 1 hour 30
            // minutes, and "P45D" becomes 1 month 15 days.
            dMilliseconds %= 1000;
            dMinutes += dSeconds/60;
            dSeconds %= 60;
            dHours += dMinutes/60;
            dMinutes %= 60;
            dDays += dHours/24;
            dHours %= 24;
            // Months are counted as 30 days and years as 12 months during this carry.
            dMonths += dDays/30;
            dDays %= 30;
            dYears += dMonths/12;
            dMonths %= 12;

            // Produces 4+2+2+2+2+2+3 = 17 digits, e.g. 1 h 30 min gives "00000000013000000"; the
            // widths are minimums, so more than 9999 years lengthens the string.
            return
                string.Format("{0:d04}{1:d02}{2:d02}{3:d02}{4:d02}{5:d02}{6:d03}", dYears, dMonths, dDays, dHours,
                    dMinutes, dSeconds, dMilliseconds);
        }

        #endregion

        #region Public Properties

        /// <summary>
        /// Loads all metadata names on first read with a case-insensitive comparer, so later
        /// lookups ignore case; two rows with the same name make Add throw.
        /// </summary>
        public static Dictionary<string, Guid> LomIds
        {
            get
            {
                if (null == _lomIds)
                {
                    _lomIds = new Dictionary<string, Guid>(StringComparer.InvariantCultureIgnoreCase);
                    // Get Data for the LomIds from DB
                    using (DataAccess.DbAccess ThisDbAccess = new DataAccess.DbAccess())
                    {
                        ThisDbAccess.GetDataSetRows(out DataSet _dataSet, "sp_GetMetaData", new List<SqlParameter>());

                        foreach (DataRow _dataRow in _dataSet.Tables[0].Rows)
                        {
                            _lomIds.Add(_dataRow.Field<string>("name"),_dataRow.Field<System.Guid>("id"));
                        }

                    }
                }

                return _lomIds;
            }
        }

        /// <summary>
        /// Unlike the other two maps, this one uses the default comparer, so tag lookups are
        /// case-sensitive.
        /// </summary>
        public static Dictionary<string, Guid> ManifestTags
        {
            get
            {
                if (null == _manifestTags)
                {
                    _manifestTags = new Dictionary<string, Guid>();
                    // Get Data for the ManifestTags from DB
                    using (DataAccess.DbAccess ThisDbAccess = new DataAccess.DbAccess())
                    {
                        ThisDbAccess.GetDataSetRows(out DataSet _dataSet, "sp_GetManifestTags", new List<SqlParameter>());

                        foreach (DataRow _dataRow in _dataSet.Tables[0].Rows)
                        {
                            _manifestTags.Add(_dataRow.Field<string>("tag"), _dataRow.Field<System.Guid>("id"));
                        }

                    }
                }

                return _manifestTags;
            }
        }

        /// <summary>
        /// Loaded on first read; GetIMSLanguage depends on it for every code other than "de" and
        /// "en".
        /// </summary>
        public static Dictionary<string, Int32> ImsLanguages
        {
            get
            {
                if (null == _imsLanguages)
                {
                    _imsLanguages = new Dictionary<string, Int32>(StringComparer.InvariantCultureIgnoreCase);
                    // Get Data for the ImsLanguages from DB
                    using (var ThisDbAccess = new DataAccess.DbAccess())
                    {
                        ThisDbAccess.GetDataSetRows(out DataSet _dataSet, "sp_GetIMSLanguages", new List<SqlParameter>());

                        foreach (DataRow _dataRow in _dataSet.Tables[0].Rows)
                        {
                            var sImsLanguageValue = _dataRow.Field<string>("LanguageIMS");

                            // Rows whose code differs only in case from an earlier one are
                            // skipped, so the first row read wins instead of Add throwing.
                            if (!_imsLanguages.ContainsKey(sImsLanguageValue))
                                _imsLanguages.Add(sImsLanguageValue, _dataRow.Field<Int32>("Language_ID"));
                        }
                    }
                }

                return _imsLanguages;
            }
        }

        #endregion
    }
}
