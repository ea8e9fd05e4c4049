#region

using System;
using System.Collections;
using System.Reflection;
using log4net;
using Veldabex.BizObjects.Exceptions;
using Veldabex.Ims.ContentPackaging.Welrodor;
using Veldabex.Ims.Import;
using Veldabex.Ims.Metadata.Welrodor;
using Veldabex.Web.Model.AdminTool.ContentManagement;

#endregion

namespace Veldabex.BizObjects.ThemeImport
{
    /// <summary>
    /// Manifest reader for the V1P0_VIWIS package type. Parse must succeed before SaveMetaData
    /// or PopulateModel can use the deserialized manifest; SaveMetaData runs Parse itself when it
    /// has not run yet.
    /// </summary>
    public class ThemeManifestV1P0 : IThemeManifest
    {
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private readonly LangStringParser _langStringParser;
        private readonly Func<string, string> _stringLocaliser;
        private readonly string _unknownPropertyValue;
        private manifestType _imsManifestWelrodor;
        #region Constructor
        public ThemeManifestV1P0(string manifestFilePath, LangStringParser langStringParser, Func<string, string> stringLocaliser)
        {
            ManifestFilePath = manifestFilePath;
            _langStringParser = langStringParser;
            _stringLocaliser = stringLocaliser;
            // Resolved once here, so every missing Title, Description, Author or CreateDate in
            // Parse gets the same localised placeholder instead of null.
            _unknownPropertyValue = _stringLocaliser.Invoke("ThemaImportUnknownEntry");
        }
        #endregion

        #region IThemeManifest

        /// <summary>
        /// The manifest type is fixed for this class. The nullable members below always return null
        /// because this reader never fills them.
        /// </summary>
        public BOThemeManifest.ManifestType ManifestType => BOThemeManifest.ManifestType.V1P0_VIWIS;

        public int? CreditPoints => null;

        public int? EducationTimeMinutes => null;

        public string LearningContent => null;

        public double? LearningDuration => null;

        public string LearningObjective => null;

        public string WbtVersion => null;

        public string ValidationError => null;

        public string Description { get; private set; }

        public string Identifier { get; private set; }

        public string Title { get; private set; }

        public string ManifestFilePath { get; private set; }

        public string CreateDate { get; private set; }

        public string Author { get; private set; }

        public string SaveVersion { get; private set; }

        public string ManifestInformation { get; private set; }

        /// <summary>
        /// Fills Title, Description, Author, SaveVersion, CreateDate and Identifier from the
        /// general metadata section of the manifest. A failed import returns the exception and sets
        /// ManifestInformation to the "bad" message; a successful one sets the "OK" message.
        /// </summary>
        public OperationResult Parse()
        {
            var result = new OperationResult();

            // The WELRODOR package is actually an SCORM package with extra elements. Therefore, we can first do a basic SCORM 1.2 import.
            // After that, we'll do the additional WELRODOR things.

            try
            {
                // The result of the import is kept in the field so that SaveMetaData and
                // PopulateModel can reuse it without reading the file again.
                _imsManifestWelrodor = new Veldabex.Ims.Import.ImsImport_v1p0_Welrodor().Import(ManifestFilePath);
				Identifier = _imsManifestWelrodor.identifier;
                // Successful is set here, before the null and section checks, so the later return
                // paths decide the final outcome.
                result.Successful = true;
            }
            catch (Exception e)
            {
                ManifestInformation = _stringLocaliser("ThemaImportManifestInfoV1P0Bad");
                Log.Warn("Import of a Welrodor-Manifest-file failed (V1P0_WELRODOR)", e);
                // An exception here returns early, so _imsManifestWelrodor may still be null.
                // SaveMetaData checks for this after it calls Parse.
                return result.AddException(e);
            }
            // The import was SUCCESFUL!
            if (_imsManifestWelrodor == null)
                return result.AddError("Manifest object was null after deserialization.");
			
            // Rip out the bits
            var manifestIsValid = (_imsManifestWelrodor.metadata != null &&
                                   _imsManifestWelrodor.metadata.record != null &&
                                   _imsManifestWelrodor.metadata.record.general != null);

            generalType generalMetadata = null;
            // If metadata, record or general is missing, every display field below falls back to
            // its default and none of them is read from the manifest.
            if (manifestIsValid)
            {
                generalMetadata = _imsManifestWelrodor.metadata.record.general;
            }

            Title = (manifestIsValid && generalMetadata.title != null
                         ? _langStringParser.ParseLangString(generalMetadata.title.langstring)
                         : _unknownPropertyValue);

            // Only the first description element is used for display, but SaveMetaData stores
            // every description element.
            Description = (manifestIsValid && generalMetadata.description != null
                               ? _langStringParser.ParseLangString(generalMetadata.description[0].langstring)
                               : _unknownPropertyValue);

            Author = (manifestIsValid && generalMetadata.author != null
                          ? generalMetadata.author.Value
                          : _unknownPropertyValue);

            // Unlike the other fields, a missing version stays null and does not get the
            // unknown-entry placeholder.
            SaveVersion = (manifestIsValid && generalMetadata.version != null
                               ? generalMetadata.version.Value
                               : null);


            // CreateDate falls back to the placeholder when either the date element or its
            // langstring is missing.
            CreateDate =
                (manifestIsValid && generalMetadata.date !=
                 null && generalMetadata.date.langstring != null
                     ? generalMetadata.date.langstring.Value
                     : _unknownPropertyValue);

            ManifestInformation = _stringLocaliser("ThemaImportManifestInfoV1P0OK");

            return result.Success();
        }

        /// <summary>
        /// Reads display fields back from LOM metadata already stored for a theme, so the fields
        /// can be filled without the manifest file. Only a DatabaseException is turned into a
        /// failed result; any other exception still propagates.
        /// </summary>
        public OperationResult LoadMetaData(Guid themeGuid)
        {
            try
            {
                Title = BOTheme.GetLomMetadataByTheme(themeGuid, "title", "general", "general");
                Description = BOTheme.GetLomMetadataByTheme(themeGuid, "description", "general", "general");
                Author = BOTheme.GetLomMetadataByTheme(themeGuid, "author", "general", "general");
                Identifier = BOTheme.GetLomMetadataByTheme(themeGuid, "identifier", "general", "general");
                // SaveVersion is read from the "description" key in the "lifecycle" section, not
                // from a "version" key.
                SaveVersion = BOTheme.GetLomMetadataByTheme(themeGuid, "description", "general", "lifecycle");
            }
            catch (DatabaseException e)
            {
                return new OperationResult().AddException(e);
            }

            return new OperationResult().Success();
        }

        /// <summary>
        /// Writes the course tree, item metadata and course metadata to the database for themeGuid.
        /// The steps run in order: resource map, structure, child count, then general metadata.
        /// Nothing here rolls back earlier writes if a later step throws.
        /// </summary>
        public OperationResult SaveMetaData(Guid themeGuid, string themeTitle, BOTheme.TrackableHandling? trackableHandling)
        {
            if (_imsManifestWelrodor == null)
            {
                // If the vessel is still empty, parse first to fill it up.
                var operationResult = Parse();
                // A null Successful counts as a failure.
                if (!(operationResult.Successful ?? false))
                {
                    // The context text goes first so the caller can see that the parse failure
                    // happened while saving.
                    operationResult.Messages.Insert(0, "Saving metadata");
                    return operationResult; // Return the messages and exceptions from the parse.
                }

                // If after parsing, still empty, don't bother, return the messages
                if (_imsManifestWelrodor == null)
                    return new OperationResult().AddError("Parse executed but manifest is still null");
            }

            #region Gather & Clean WELRODOR Resources
            // Maps each resource identifier to its href, with backslashes turned into forward
            // slashes. Hashtable.Add throws on a duplicate identifier, so a manifest with two
            // resources that share an identifier stops the save at this point.
            var imsResources = new Hashtable();
            foreach (resourcesType resources in _imsManifestWelrodor.resources)
            {
                foreach (resourceType resource in resources.resource)
                {
                    // Resources that lack an href or an identifier are left out of the map. Items
                    // that refer to them are then looked up by identifierref in GetImsResource and
                    // will not find a match.
                    if (resource.href != null && resource.identifier != null)
                    {
                        imsResources.Add(resource.identifier, resource.href.Replace("\\", "/"));
                    }
                }
            }
            #endregion

            #region Copy Course to DataBase
            #region Insert Course Structure
            foreach (organizationsType organizations in _imsManifestWelrodor.organizations)
            {
                // Counter used for the names of tables of contents that have no title. It restarts
                // at 0 for each organizations element, so two organizations groups can produce the
                // same name, for example "Intro0".
                var zelfGemaakt = 0;
                foreach (tableofcontentsType table in organizations.tableofcontents)
                {
                    // Identifier is overwritten with each table's identifier. After the loop, the
                    // course-level metadata below is stored under the identifier of the last table
                    // processed, not the manifest identifier.
                    Identifier = table.identifier;
                    // Fill Course tree-structure
                    Guid uidBOStructureParentGuid;
                    if (String.IsNullOrEmpty(table.title))
                    {
                        // A null trackableHandling becomes 0 through GetValueOrDefault. Top-level
                        // nodes are always created as visible, with an empty href and Guid.Empty
                        // as the parent.
                        uidBOStructureParentGuid = BOThemeManifest.FillCourseStructure(Guid.Empty, themeTitle + zelfGemaakt++, table.identifier, true, "", (int)trackableHandling.GetValueOrDefault(), themeGuid);
                    }
                    else
                    {
                        uidBOStructureParentGuid = BOThemeManifest.FillCourseStructure(Guid.Empty, table.title, table.identifier, true, "", (int)trackableHandling.GetValueOrDefault(), themeGuid);
                    }

                    foreach (itemType item in table.item)
                    {
                        // A null identifierref becomes an empty string before the resource lookup.
                        // The item stays in the tree with whatever GetImsResource returns for an
                        // empty key.
                        if (item.identifierref == null)
                        {
                            item.identifierref = "";
                        }
                        // The item and its subtree are stored before its own metadata. This is the
                        // same order AddImsItemWELRODOR uses for its children.
                        AddImsItemWELRODOR(item, uidBOStructureParentGuid, BOThemeManifest.GetImsResource(imsResources, item.identifierref), imsResources, themeGuid);
                        if ((item.metadata != null) && (item.metadata.record != null))
                        {
                            ImportWELRODORMetadata1p0(item.metadata, item.identifier, themeGuid, BOThemeManifest.ManifestTags["item"]);
                        }
                    }
                }
            }
            #endregion

            #region Update Child Count
            // Runs once after the whole tree has been inserted, so the counts include every level.
            BOThemeManifest.UpdateThemeChildCount(themeGuid, null);
            #endregion

            #region Insert Course Metadata
            if ((_imsManifestWelrodor.metadata != null) && (_imsManifestWelrodor.metadata.record != null))
            {
                // Course-level metadata is tagged with the "general" manifest tag, while per-item
                // metadata uses the "item" tag.
                ImportWELRODORMetadata1p0(_imsManifestWelrodor.metadata, Identifier, themeGuid, BOThemeManifest.ManifestTags["general"]);
            }
            #endregion
            #endregion

            return new OperationResult().Success();
        }

        /// <summary>
        /// Copies the parsed fields into the admin view model. It fails if Parse has not stored a
        /// manifest yet.
        /// </summary>
        public OperationResult PopulateModel(ThemeModel model)
        {
            if (_imsManifestWelrodor == null)
            {
                return new OperationResult().AddError("Manifest not yet parsed.");
            }

            if (model == null)
            {
                // A new model made here is only a local variable, because model is passed by
                // value. The caller's null reference does not get it.
                model = new ThemeModel();
            }

            model.Title = Title;
            model.Description = Description;
            model.Author = Author;
            model.SaveVersion = SaveVersion;
            // An existing ManifestInformation object is kept and only these three values are
            // overwritten.
            if (model.ManifestInformation == null)
                model.ManifestInformation = new ThemeManifestInformation();
            model.ManifestInformation.Information = ManifestInformation;
            model.ManifestInformation.ManifestFilePath = ManifestFilePath;
            model.ManifestInformation.CreationDate = CreateDate;
            return new OperationResult().Success();
        }


        #endregion

        #region Vars

        #region Private Methods
        /// <summary>
        /// Stores one item under uidParentID, then calls itself for each child item so the database
        /// tree matches the manifest nesting. The recursion depth equals the nesting depth of the
        /// manifest.
        /// </summary>
        private void AddImsItemWELRODOR(itemType imsItem, Guid uidParentID, string sHref, Hashtable htImsResources, Guid uidCourseGuid)
        {
            var bVisible = true;

            if (imsItem.isvisible != null)
            {
                // Only "0" and "false" in any letter case hide an item. Any other value, including
                // an empty string, leaves it visible.
                if ((imsItem.isvisible.Equals("0")) || (imsItem.isvisible.Equals("false", StringComparison.InvariantCultureIgnoreCase)))
                {
                    bVisible = false;
                }
            }
            if (imsItem.title == null)
            {
                // The placeholder title is written onto the deserialized item itself, so later
                // reads of imsItem.title also see it.
                imsItem.title = "title not supplied. Identifier: " + imsItem.identifier;
            }

            // de structuur opslaan in de database
            var uidThisID = BOThemeManifest.FillCourseStructure(uidParentID, imsItem.title, imsItem.identifier, bVisible, sHref, 1, uidCourseGuid);

            if (imsItem.item != null)
            {
                foreach (itemType item in imsItem.item)
                {
                    if (item.identifierref == null)
                    {
                        item.identifierref = "";
                    }
                    this.AddImsItemWELRODOR(item, uidThisID, BOThemeManifest.GetImsResource(htImsResources, item.identifierref), htImsResources, uidCourseGuid);
                    if ((item.metadata != null) && (item.metadata.record != null))
                    {
                        this.ImportWELRODORMetadata1p0(item.metadata, item.identifier, uidCourseGuid, BOThemeManifest.ManifestTags["item"]);
                    }
                }
            }
        }

        /// <summary>
        /// Imports the general Metadata in the Database (and update)
        /// </summary>
        private void ImportWELRODORMetadata1p0(Veldabex.Ims.ContentPackaging.Welrodor.metadataType imsMetadata, string sManifestIdentifier, Guid uidNewCourseGuid, Guid uidManifestItem)
        {
            // This stays Guid.Empty unless a general section exists. The metametadata catalog
            // entries below use it as their parent, so without a general section they are attached
            // with Guid.Empty as the parent.
            var uidStructureGuid = Guid.Empty;
            Guid id;

            if (imsMetadata.record != null)
            {
                #region LOM.general
                if (imsMetadata.record.general != null)
                {
                    // put in database, get Guid back.
                    id = BOThemeManifest.GetImsMetaDatumID("general");
                    // A missing "general" datum definition throws a plain Exception. This aborts
                    // the whole save midway, because SaveMetaData does not catch it.
                    if (!id.Equals(Guid.Empty))
                    {
                        uidStructureGuid = BOThemeManifest.FillMetaDataStructure(Guid.Empty, uidNewCourseGuid, id, 0, "general-root", sManifestIdentifier, uidManifestItem);
                    }
                    else
                    {
                        throw new Exception("General LOM not found!");
                    }

                    // 1.1.1: cataloging terms [source & taxon] ([0..6])
                    if (imsMetadata.record.general.catalogentry != null)
                    {
                        foreach (catalogentryType catalogentry in imsMetadata.record.general.catalogentry)
                        {
                            id = BOThemeManifest.GetImsMetaDatumID("catalog");
                            if (!id.Equals(Guid.Empty))
                            {
                                var uidParentGuid01 = BOThemeManifest.FillMetaDataStructure(uidStructureGuid, uidNewCourseGuid, id, 0, catalogentry.catalog, sManifestIdentifier, uidManifestItem);
                                // 1.1.2: catalog entries [source] ([0..6])
                                foreach (entryType entry in catalogentry.entry)
                                {
                                    if (entry.Value != null)
                                    {
                                        id = BOThemeManifest.GetImsMetaDatumID("catalogentry");
                                        // The id returned for "catalogentry" is not checked
                                        // against Guid.Empty, unlike the other lookups in this
                                        // method.
                                        BOThemeManifest.CreateCatalogEntry(BOThemeManifest.FillMetaDataStructure(uidParentGuid01, uidNewCourseGuid, id, 0, entry.Value, sManifestIdentifier, uidManifestItem), catalogentry.catalog, entry.Value);
                                    }
                                }
                            }
                        }
                    }
                    // 1.2: identifier [shortcut]
                    if (imsMetadata.record.general.identifier != null)
                    {
                        id = BOThemeManifest.GetImsMetaDatumID("identifier");
                        if (!id.Equals(Guid.Empty))
                        {
                            // The identifier is stored through ToString() on the deserialized
                            // object, not through a field of it.
                            BOThemeManifest.FillMetaDataStructure(uidStructureGuid, uidNewCourseGuid, id, 0, imsMetadata.record.general.identifier.ToString(), sManifestIdentifier, uidManifestItem);
                        }
                    }
                    // 1.4: title [language & string]
                    if (imsMetadata.record.general.title != null)
                    {
                        // Each non-null language variant becomes its own row. GetIMSLanguage is
                        // called with 0 as its second argument.
                        foreach (langstringType titleLang in imsMetadata.record.general.title.langstring)
                        {
                            if (titleLang.Value != null)
                            {
                                id = BOThemeManifest.GetImsMetaDatumID("title");
                                if (!id.Equals(Guid.Empty))
                                {
                                    var iLanguageID = BOThemeManifest.GetIMSLanguage(titleLang.lang, 0);
                                    BOThemeManifest.FillMetaDataStructure(uidStructureGuid, uidNewCourseGuid, id, iLanguageID, titleLang.Value, sManifestIdentifier, uidManifestItem);
                                }
                            }
                        }
                    }
                    // 1.5: description [language & string]
                    if (imsMetadata.record.general.description != null)
                    {
                        foreach (descriptionType description in imsMetadata.record.general.description)
                        {
                            id = BOThemeManifest.GetImsMetaDatumID("description");
                            if (!id.Equals(Guid.Empty))
                            {
                                foreach (langstringType desctiptionLang in description.langstring)
                                {
                                    if (desctiptionLang.Value != null)
                                    {
                                        var iLanguageID = BOThemeManifest.GetIMSLanguage(desctiptionLang.lang, 0);
                                        BOThemeManifest.FillMetaDataStructure(uidStructureGuid, uidNewCourseGuid, id, iLanguageID, desctiptionLang.Value, sManifestIdentifier, uidManifestItem);
                                    }
                                }
                            }
                        }
                    }
                    // 1.6: Keywords/keyword/langstring
                    if (imsMetadata.record.general.keywords != null)
                    {
                        foreach (keywordsType keyword in imsMetadata.record.general.keywords)
                        {
                            id = BOThemeManifest.GetImsMetaDatumID("keyword");
                            // Each keyword element stores only one langstring. The value is
                            // trimmed before it is stored, which none of the other fields do.
                            if ((!id.Equals(Guid.Empty)) && (keyword.langstring != null) && (keyword.langstring.Value != null))
                            {
                                var keywordLang = keyword.langstring;
                                var iLanguageID = BOThemeManifest.GetIMSLanguage(keywordLang.lang, 0);
                                BOThemeManifest.FillMetaDataStructure(uidStructureGuid, uidNewCourseGuid, id, iLanguageID, keywordLang.Value.Trim(), sManifestIdentifier, uidManifestItem);
                            }
                        }
                    }
                    // 1.7: Coverage [language & string]
                    if (imsMetadata.record.general.coverage != null)
                    {
                        foreach (coverageType coverage in imsMetadata.record.general.coverage)
                        {
                            foreach (langstringType coverageLang in coverage.langstring)
                            {
                                if (coverageLang.Value != null)
                                {
                                    id = BOThemeManifest.GetImsMetaDatumID("coverage");
                                    if (!id.Equals(Guid.Empty))
                                    {
                                        var iLanguageID = BOThemeManifest.GetIMSLanguage(coverageLang.lang, 0);
                                        BOThemeManifest.FillMetaDataStructure(uidStructureGuid, uidNewCourseGuid, id, iLanguageID, coverageLang.Value, sManifestIdentifier, uidManifestItem);
                                    }
                                }
                            }
                        }
                    }
                    // 1.8: language [language]
                    if (imsMetadata.record.general.language != null)
                    {
                        foreach (string language in imsMetadata.record.general.language)
                        {
                            id = BOThemeManifest.GetImsMetaDatumID("language");
                            if (!id.Equals(Guid.Empty))
                            {
                                BOThemeManifest.FillMetaDataStructure(uidStructureGuid, uidNewCourseGuid, id, 0, language, sManifestIdentifier, uidManifestItem);
                            }
                        }
                    }
                    // 1.9: Structure [language & string]
                    if (imsMetadata.record.general.structure != null)
                    {
                        foreach (langstringType structure in imsMetadata.record.general.structure)
                        {
                            if (structure.Value != null)
                            {
                                id = BOThemeManifest.GetImsMetaDatumID("structure");
                                if (!id.Equals(Guid.Empty))
                                {
                                    var iLanguageID = BOThemeManifest.GetIMSLanguage(structure.lang, 0);
                                    BOThemeManifest.FillMetaDataStructure(uidStructureGuid, uidNewCourseGuid, id, iLanguageID, structure.Value, sManifestIdentifier, uidManifestItem);
                                }
                            }
                        }
                    }
                    // 1.10: Aggregation level [string]
                    if (imsMetadata.record.general.aggregationlevel != null)
                    {
                        string generalAggregationlevel = imsMetadata.record.general.aggregationlevel;
                        id = BOThemeManifest.GetImsMetaDatumID("aggregationlevel");
                        if (!id.Equals(Guid.Empty))
                        {
                            BOThemeManifest.FillMetaDataStructure(uidStructureGuid, uidNewCourseGuid, id, 0, generalAggregationlevel, sManifestIdentifier, uidManifestItem);
                        }
                    }
                    if (imsMetadata.record.general.difficulty != null)
                    {
                        difficultyType generalDifficulty = imsMetadata.record.general.difficulty;
                        if (generalDifficulty.Value != null)
                        {
                            id = BOThemeManifest.GetImsMetaDatumID("difficulty");
                            if (!id.Equals(Guid.Empty))
                            {
                                BOThemeManifest.FillMetaDataStructure(uidStructureGuid, uidNewCourseGuid, id, 0, generalDifficulty.Value, sManifestIdentifier, uidManifestItem);
                            }
                        }
                    }
                    if (imsMetadata.record.general.intendedenduserrole != null)
                    {
                        intendedenduserroleType generalIntendedenduserrole = imsMetadata.record.general.intendedenduserrole;
                        if (generalIntendedenduserrole.Value != null)
                        {
                            id = BOThemeManifest.GetImsMetaDatumID("intendedenduserrole");
                            if (!id.Equals(Guid.Empty))
                            {
                                BOThemeManifest.FillMetaDataStructure(uidStructureGuid, uidNewCourseGuid, id, 0, generalIntendedenduserrole.Value, sManifestIdentifier, uidManifestItem);
                            }
                        }
                    }
                    if (imsMetadata.record.general.author != null)
                    {
                        authorType author = imsMetadata.record.general.author;
                        if (author.Value != null)
                        {
                            id = BOThemeManifest.GetImsMetaDatumID("author");
                            if (!id.Equals(Guid.Empty))
                            {
                                BOThemeManifest.FillMetaDataStructure(uidStructureGuid, uidNewCourseGuid, id, 0, author.Value, sManifestIdentifier, uidManifestItem);
                            }
                        }
                    }
                    // The outer condition already ensures Value is not null, so the inner check
                    // below never fails.
                    if ((imsMetadata.record.general.version != null) && (imsMetadata.record.general.version.Value != null))
                    {
                        // Should be [language & string]
                        var generalVersion = imsMetadata.record.general.version;
                        if (generalVersion.Value != null)
                        {
                            id = BOThemeManifest.GetImsMetaDatumID("version");
                            if (!id.Equals(Guid.Empty))
                            {
                                BOThemeManifest.FillMetaDataStructure(uidStructureGuid, uidNewCourseGuid, id, 0, generalVersion.Value, sManifestIdentifier, uidManifestItem);
                            }
                        }
                    }
                    if (imsMetadata.record.general.typicallearningtime != null)
                    {
                        var generalTypicallearningtime = imsMetadata.record.general.typicallearningtime.Value;
                        id = BOThemeManifest.GetImsMetaDatumID("typicallearningtime");
                        if (!id.Equals(Guid.Empty))
                        {
                            // The raw learning time value is converted by GetDurationValue before
                            // it is stored.
                            BOThemeManifest.FillMetaDataStructure(uidStructureGuid, uidNewCourseGuid, id, 0, BOThemeManifest.GetDurationValue(generalTypicallearningtime), sManifestIdentifier, uidManifestItem);
                        }
                    }
                }
                #endregion

                #region LOM.lifecycle
                if (imsMetadata.record.lifecycle != null)
                {
                    // put in database, get Guid back.
                    id = BOThemeManifest.GetImsMetaDatumID("lifecycle");
                    Guid uidParentGuid;
                    if (!id.Equals(Guid.Empty))
                    {
                        uidParentGuid = BOThemeManifest.FillMetaDataStructure(Guid.Empty, uidNewCourseGuid, id, 0, "lifecycle-root", sManifestIdentifier, uidManifestItem);
                    }
                    else
                    {
                        throw new Exception("Lifecycle LOM not found!");
                    }

                    // 2.3: version [language & string]
                    if (imsMetadata.record.lifecycle.version != null)
                    {
                        // lifecycle.version is iterated without a check for a null langstring
                        // collection.
                        foreach (langstringType lifecycleVersion in imsMetadata.record.lifecycle.version)
                        {
                            if (lifecycleVersion.Value != null)
                            {
                                id = BOThemeManifest.GetImsMetaDatumID("version");
                                if (!id.Equals(Guid.Empty))
                                {
                                    var iLanguageID = BOThemeManifest.GetIMSLanguage(lifecycleVersion.lang, 0);
                                    BOThemeManifest.FillMetaDataStructure(uidParentGuid, uidNewCourseGuid, id, iLanguageID, lifecycleVersion.Value, sManifestIdentifier, uidManifestItem);
                                }
                            }
                        }
                    }
                    // 2.5: status [language & string]
                    if (imsMetadata.record.lifecycle.status != null)
                    {
                        // Each non-null status language variant becomes its own row.
                        foreach (langstringType lifecycleStatus in imsMetadata.record.lifecycle.status)
                        {
                            if (lifecycleStatus.Value != null)
                            {
                                id = BOThemeManifest.GetImsMetaDatumID("status");
                                if (!id.Equals(Guid.Empty))
                                {
                                    var iLanguageID = BOThemeManifest.GetIMSLanguage(lifecycleStatus.lang, 0);
                                    BOThemeManifest.FillMetaDataStructure(uidParentGuid, uidNewCourseGuid, id, iLanguageID, lifecycleStatus.Value, sManifestIdentifier, uidManifestItem);
                                }
                            }
                        }
                    }
                    // 2.6: contribute [role & centity & date] ([0..6])
                    if (imsMetadata.record.lifecycle.contribute != null)
                    {
                        foreach (contributeType contribute in imsMetadata.record.lifecycle.contribute)
                        {
                            id = BOThemeManifest.GetImsMetaDatumID("contribute");
                            if (!id.Equals(Guid.Empty))
                            {
                                var uidParentGuid01 = BOThemeManifest.FillMetaDataStructure(uidParentGuid, uidNewCourseGuid, id, 0, "", sManifestIdentifier, uidManifestItem);
                                // 2.6.1: role [language & string]
                                var contributeRole = contribute.role;
                                id = BOThemeManifest.GetImsMetaDatumID("role");
                                if (!id.Equals(Guid.Empty))
                                {
                                    // role and role.langstring are dereferenced without null
                                    // checks, so a contribute element without a role throws here.
                                    var iLanguageID = BOThemeManifest.GetIMSLanguage(contributeRole.langstring.lang, 0);
                                    BOThemeManifest.FillMetaDataStructure(uidParentGuid01, uidNewCourseGuid, id, iLanguageID, contributeRole.langstring.Value, sManifestIdentifier, uidManifestItem);
                                }
                                // 2.6.2: contribute/centity/vcard [vCard] ([0..6])
                                id = BOThemeManifest.GetImsMetaDatumID("centity");
                                if (!id.Equals(Guid.Empty) && contribute.centity != null)
                                {
                                    var uidParentGuid02 = BOThemeManifest.FillMetaDataStructure(uidParentGuid01, uidNewCourseGuid, id, 0, "", sManifestIdentifier, uidManifestItem);
                                    foreach (centityType entity in contribute.centity)
                                    {
                                        id = BOThemeManifest.GetImsMetaDatumID("vcard");
                                        if (!id.Equals(Guid.Empty))
                                        {
                                            BOThemeManifest.FillMetaDataStructure(uidParentGuid02, uidNewCourseGuid, id, 0, entity.vcard, sManifestIdentifier, uidManifestItem);
                                        }
                                    }
                                }
                                // 2.6.3: date [datetime & description]
                                id = BOThemeManifest.GetImsMetaDatumID("date");
                                if (!id.Equals(Guid.Empty) && contribute.date != null)
                                {
                                    var newParent = BOThemeManifest.FillMetaDataStructure(uidParentGuid01, uidNewCourseGuid, id, 0, "", sManifestIdentifier, uidManifestItem);
                                    id = BOThemeManifest.GetImsMetaDatumID("datetime");
                                    if (!id.Equals(Guid.Empty))
                                    {
                                        // ToString() stores whatever text form the datetime object
                                        // produces.
                                        BOThemeManifest.FillMetaDataStructure(newParent, uidNewCourseGuid, id, 0, contribute.date.datetime.ToString(), sManifestIdentifier, uidManifestItem);
                                    }
                                    id = BOThemeManifest.GetImsMetaDatumID("description");
                                    if ((!id.Equals(Guid.Empty)) && (contribute.date.description != null))
                                    {
                                        // Unlike the other langstring loops, this one stores
                                        // description values even when Value is null.
                                        foreach (langstringType description in contribute.date.description.langstring)
                                        {
                                            var iLanguageID = BOThemeManifest.GetIMSLanguage(description.lang, 0);
                                            BOThemeManifest.FillMetaDataStructure(newParent, uidNewCourseGuid, id, iLanguageID, description.Value, sManifestIdentifier, uidManifestItem);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                #endregion

                #region LOM.metametadata
                if (imsMetadata.record.metametadata != null)
                {
                    // put in database, get Guid back.
                    id = BOThemeManifest.GetImsMetaDatumID("metametadata");
                    Guid uidParentGuid;
                    if (!id.Equals(Guid.Empty))
                    {
                        uidParentGuid = BOThemeManifest.FillMetaDataStructure(Guid.Empty, uidNewCourseGuid, id, 0, "metametadata-root", sManifestIdentifier, uidManifestItem);
                    }
                    else
                    {
                        throw new Exception("Metametadata LOM not found!");
                    }

                    // 3.1: identifier
                    if (imsMetadata.record.metametadata.identifier != null)
                    {
                        id = BOThemeManifest.GetImsMetaDatumID("identifier");
                        if (!id.Equals(Guid.Empty))
                        {
                            // The metametadata identifier is passed directly as a string, unlike
                            // the general identifier, which is stored through ToString().
                            BOThemeManifest.FillMetaDataStructure(uidParentGuid, uidNewCourseGuid, id, 0, imsMetadata.record.metametadata.identifier, sManifestIdentifier, uidManifestItem);
                        }
                    }
                    // 3.2: catalogentry [catalog & entry]
                    if (imsMetadata.record.metametadata.catalogentry != null)
                    {
                        foreach (catalogentryType metametaCatalogentry in imsMetadata.record.metametadata.catalogentry)
                        {
                            id = BOThemeManifest.GetImsMetaDatumID("catalog");
                            if (!id.Equals(Guid.Empty))
                            {
                                // These catalog nodes are attached to uidStructureGuid, the
                                // general root, and not to the metametadata root in uidParentGuid.
                                var uidParentGuid01 = BOThemeManifest.FillMetaDataStructure(uidStructureGuid, uidNewCourseGuid, id, 0, metametaCatalogentry.catalog, sManifestIdentifier, uidManifestItem);
                                foreach (entryType metametaCatalogentryEntry in metametaCatalogentry.entry)
                                {
                                    // Here an entry also needs a non-null catalog. The general
                                    // section only checks entry.Value.
                                    if ((metametaCatalogentryEntry.Value != null) && (metametaCatalogentry.catalog != null))
                                    {
                                        id = BOThemeManifest.GetImsMetaDatumID("catalogentry");
                                        BOThemeManifest.CreateCatalogEntry(BOThemeManifest.FillMetaDataStructure(uidParentGuid01, uidNewCourseGuid, id, 0, metametaCatalogentryEntry.Value, sManifestIdentifier, uidManifestItem), metametaCatalogentry.catalog, metametaCatalogentryEntry.Value);
                                    }
                                }
                            }
                        }
                    }
                    // 3.3: contribute [role & centity/vcard & date] ([0..6])
                    if (imsMetadata.record.metametadata.contribute != null)
                    {
                        foreach (contributeType contribute in imsMetadata.record.metametadata.contribute)
                        {
                            id = BOThemeManifest.GetImsMetaDatumID("contribute");
                            if (!id.Equals(Guid.Empty))
                            {
                                var uidParentGuid01 = BOThemeManifest.FillMetaDataStructure(uidParentGuid, uidNewCourseGuid, id, 0, "", sManifestIdentifier, uidManifestItem);
                                // 3.3.1: role [language & string]
                                var contributeRole = contribute.role;
                                id = BOThemeManifest.GetImsMetaDatumID("role");
                                if (!id.Equals(Guid.Empty))
                                {
                                    var iLanguageID = BOThemeManifest.GetIMSLanguage(contributeRole.langstring.lang, 0);
                                    BOThemeManifest.FillMetaDataStructure(uidParentGuid01, uidNewCourseGuid, id, iLanguageID, contributeRole.langstring.Value, sManifestIdentifier, uidManifestItem);
                                }
                                // 3.3.2: contribute/centity/vcard [string] ([0..6])
                                id = BOThemeManifest.GetImsMetaDatumID("centity");
                                if (!id.Equals(Guid.Empty) && contribute.centity != null)
                                {
                                    var uidParentGuid02 = BOThemeManifest.FillMetaDataStructure(uidParentGuid01, uidNewCourseGuid, id, 0, "", sManifestIdentifier, uidManifestItem);
                                    foreach (centityType entity in contribute.centity)
                                    {
                                        id = BOThemeManifest.GetImsMetaDatumID("vcard");
                                        if (!id.Equals(Guid.Empty))
                                        {
                                            BOThemeManifest.FillMetaDataStructure(uidParentGuid02, uidNewCourseGuid, id, 0, entity.vcard, sManifestIdentifier, uidManifestItem);
                                        }
                                    }
                                }
                                // 3.3.3: date [datetime & description] ([0..1)
                                id = BOThemeManifest.GetImsMetaDatumID("date");
                                if (!id.Equals(Guid.Empty) && contribute.date != null)
                                {
                                    var parentID = BOThemeManifest.FillMetaDataStructure(uidParentGuid01, uidNewCourseGuid, id, 0, "", sManifestIdentifier, uidManifestItem);
                                    id = BOThemeManifest.GetImsMetaDatumID("datetime");
                                    if (!id.Equals(Guid.Empty))
                                    {
                                        BOThemeManifest.FillMetaDataStructure(parentID, uidNewCourseGuid, id, 0, contribute.date.datetime.ToString(), sManifestIdentifier, uidManifestItem);
                                    }
                                    id = BOThemeManifest.GetImsMetaDatumID("description");
                                    if ((!id.Equals(Guid.Empty)) && (contribute.date.description != null))
                                    {
                                        foreach (langstringType description in contribute.date.description.langstring)
                                        {
                                            var iLanguageID = BOThemeManifest.GetIMSLanguage(description.lang, 0);
                                            BOThemeManifest.FillMetaDataStructure(parentID, uidNewCourseGuid, id, iLanguageID, description.Value, sManifestIdentifier, uidManifestItem);
                                        }
                                    }
                                }
                            }
                        }
                    }
                    // 3.4: metadatascheme [string] ([0..3])
                    if (imsMetadata.record.metametadata.metadatascheme != null)
                    {
                        id = BOThemeManifest.GetImsMetaDatumID("metadatascheme");
                        if (!id.Equals(Guid.Empty))
                        {
                            var metaMetadatascheme = imsMetadata.record.metametadata.metadatascheme;
                            // metadatascheme is stored as one value, whatever number of schemes
                            // the comment beside it allows.
                            BOThemeManifest.FillMetaDataStructure(uidParentGuid, uidNewCourseGuid, id, 0, metaMetadatascheme, sManifestIdentifier, uidManifestItem);
                        }
                    }
                    // 3.5: language [languageID]
                    if (imsMetadata.record.metametadata.language != null)
                    {
                        id = BOThemeManifest.GetImsMetaDatumID("language");
                        if (!id.Equals(Guid.Empty))
                        {
                            BOThemeManifest.FillMetaDataStructure(uidParentGuid, uidNewCourseGuid, id, 0, imsMetadata.record.metametadata.language, sManifestIdentifier, uidManifestItem);
                        }
                    }
                }
                #endregion
            }
        }

        #endregion

        #endregion
    }
}
