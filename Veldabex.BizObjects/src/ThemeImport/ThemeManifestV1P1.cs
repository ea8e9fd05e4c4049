/*
 * Reads an IMS content-package manifest of the 1.1 schema from disk and turns it into theme
 * properties, course-structure rows and metadata rows. Parse must come first: it rewrites the XML
 * with FixResources, deserializes it into the shared manifest field, and may swap in metadata from
 * the first organization or from an external file. It then fills properties from either the older
 * record form or the lom form of the metadata. PopulateModel copies those properties into a
 * ThemeModel. SaveMetaData, which runs Parse itself when needed, walks resources, organizations
 * and items, writing rows through static BOThemeManifest helpers. LoadMetaData reads stored values
 * back for an existing theme instead.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using log4net;
using WELRODOR.Utils;
using Veldabex.BizObjects.Exceptions;
using Veldabex.Ims.Import;
using Veldabex.Ims.Metadata.V1P1;
using Veldabex.Ims.ContentPackaging.V1P1;
using Veldabex.Web.Model.AdminTool.ContentManagement;
using Veldabex.Web.UI;
using V1P2LomContribute = Veldabex.Ims.Metadata.V1P2.contributeType;
using V1P2LomDate = Veldabex.Ims.Metadata.V1P2.dateType;
using V1P2LomLangstring = Veldabex.Ims.Metadata.V1P2.langstringType;
using V1P2LomCatalogEntry = Veldabex.Ims.Metadata.V1P2.catalogentryType;
using V1P2LomDescription = Veldabex.Ims.Metadata.V1P2.descriptionType;
using V1P2LomLearningResourceType = Veldabex.Ims.Metadata.V1P2.learningresourcetypeType;
using V1P2LomRole = Veldabex.Ims.Metadata.V1P2.roleType;
using lomType = Veldabex.Ims.Metadata.V1P2.lomType;
using classificationType = Veldabex.Ims.Metadata.V1P2.classificationType;
using keywordType = Veldabex.Ims.Metadata.V1P2.keywordType;
using intendedenduserroleType = Veldabex.Ims.Metadata.V1P2.intendedenduserroleType;
using manifestType = Veldabex.Ims.ContentPackaging.V1P1.manifestType;

namespace Veldabex.BizObjects.ThemeImport
{
    /// <summary>
    /// Implements IThemeManifest for the 1.1 manifest schema. The read-only properties act as the
    /// parse result, and the deserialized manifest field is the state that Parse, PopulateModel and
    /// SaveMetaData share and mutate.
    /// </summary>
    public class ThemeManifestV1P1 : IThemeManifest
    {
        /// <summary>
        /// One log4net logger for every instance; Parse and FixResources log warnings, info and
        /// debug messages through it.
        /// </summary>
        private static readonly ILog Log = log4net.LogManager.GetLogger(typeof(ThemeManifestV1P1));
        /// <summary>
        /// Turns the language-string arrays of titles, descriptions and versions into the single
        /// strings that Parse stores in Title, Description and WbtVersion.
        /// </summary>
        protected readonly LangStringParser _langStringParser;
        /// <summary>
        /// Maps resource keys such as "ThemaImportUnknownEntry" or "ThemaImportManifestInfoV1P1OK"
        /// to display text; used by the constructor and by Parse.
        /// </summary>
        protected readonly Func<string, string> _stringLocaliser;
        /// <summary>
        /// Used twice by Parse: ValidateManifest checks an external metadata file before it is
        /// loaded, and DoValidate picks which information text is shown for the manifest itself.
        /// </summary>
        protected readonly IManifestValidator _manifestValidator;
        /// <summary>
        /// Keyed by the inner text of the ins:learningcontent extension element; Parse stores the
        /// matching value in LearningContent and leaves it unchanged when the key is absent.
        /// </summary>
        protected readonly Dictionary<string,string> _reverseLearningContentMapping;
        /// <summary>
        /// Null until Parse deserializes the manifest; PopulateModel and SaveMetaData treat null as
        /// "not parsed". Parse assigns it before its later steps, so a Parse that fails after
        /// deserialization still leaves it set. SaveMetaData also changes it in place, for example
        /// by replacing metadata blocks and filling default item fields.
        /// </summary>
        protected manifestType _imsManifest1P1P2;

        /// <summary>
        /// Fixed for this class so callers can tell which manifest schema produced the data.
        /// </summary>
        public BOThemeManifest.ManifestType ManifestType { get { return BOThemeManifest.ManifestType.V1P1; } }

        /// <summary>
        /// Localized placeholder resolved once in the constructor and put into Author for
        /// contributors that have no vcard.
        /// </summary>
        private readonly string _unknownEntry;

        /// <summary>
        /// This manifest type carries no save version, so the property is null for every instance.
        /// </summary>
        public string SaveVersion { get { return null; } }

        /// <summary>
        /// Filled by Parse from the ins:creditpoints extension element; null when the element is
        /// absent. PopulateModel turns it into minutes when EducationTimeMinutes has no value.
        /// </summary>
        public int? CreditPoints { get; protected set; }

        /// <summary>
        /// Has a protected setter and is not assigned anywhere in this class; PopulateModel prefers
        /// it over CreditPoints whenever it has a value.
        /// </summary>
        public int? EducationTimeMinutes { get; protected set; }
        /// <summary>
        /// Parse takes it from the first description element only; LoadMetaData reloads it from
        /// stored metadata.
        /// </summary>
        public string Description { get; private set; }

        /// <summary>
        /// The mapped value of ins:learningcontent; stays null when the element is missing, empty
        /// or not a key of the reverse mapping.
        /// </summary>
        public string LearningContent { get; private set; }

        /// <summary>
        /// Minutes rounded to one decimal, taken from the lom typicallearningtime duration; the
        /// record form does not set it.
        /// </summary>
        public double? LearningDuration { get; private set; }

        /// <summary>
        /// Set only in the lom branch, from a single classification whose purpose marks it as an
        /// educational objective.
        /// </summary>
        public string LearningObjective { get; private set; }

        public string Title { get; private set; }

        /// <summary>
        /// Parse sets it from the manifest identifier attribute when that is non-empty.
        /// SaveMetaData then overwrites it with each organization's identifier, so after saving it
        /// holds the last organization's identifier.
        /// </summary>
        public string Identifier { get; private set; }

        /// <summary>
        /// Semicolon-joined vcards of the first contribute entry, with _unknownEntry in place of
        /// each missing vcard.
        /// </summary>
        public string Author { get; private set; }

        /// <summary>
        /// Parse takes it from the lifecycle version; LoadMetaData reloads it from stored metadata.
        /// </summary>
        public string WbtVersion { get; private set; }

        /// <summary>
        /// Path given to the constructor. Parse, GetExternalMetaFileData and SaveMetaData derive
        /// the package folder from it by cutting out the literal text "imsmanifest.xml".
        /// </summary>
        public string ManifestFilePath { get; private set; }

        /// <summary>
        /// Kept as text. The record path formats a DateTime as a short date in the current culture;
        /// the lom path stores the manifest's datetime text unchanged.
        /// </summary>
        public string CreateDate { get; private set; }

        /// <summary>
        /// Localized status text set by Parse: a "bad" text when loading or external validation
        /// fails, otherwise an OK text with or without validation. It stays unset when the manifest
        /// has no metadata at all.
        /// </summary>
        public string ManifestInformation { get; private set; }

        /// <summary>
        /// Set only when an external metadata file fails validation; holds the validator's messages
        /// joined with "&lt;br /&gt;" for display.
        /// </summary>
        public string ValidationError { get; private set; }

        /// <summary>
        /// Only stores the collaborators and path, with no file access. Parse must be called before
        /// the properties hold data.
        /// </summary>
        public ThemeManifestV1P1(IManifestValidator manifestValidator, string manifestFilePath, LangStringParser langStringParser, Func<string, string> stringLocaliser, Dictionary<string, string> reverseLearningContentMapping)
        {
            _manifestValidator = manifestValidator;
            _langStringParser = langStringParser;
            _stringLocaliser = stringLocaliser;
            _reverseLearningContentMapping = reverseLearningContentMapping;
            ManifestFilePath = manifestFilePath;

            // The unknown-entry text is resolved here once instead of on every contributor inside
            // the Author projections.
            _unknownEntry = stringLocaliser("ThemaImportUnknownEntry");
        }

        /// <summary>
        /// Loads and deserializes the manifest, resolves where its metadata lives, and copies
        /// selected fields into the properties. It returns a failed result with the exception on
        /// any load error and the validator's result on a failed external check. Otherwise it
        /// returns success, even when no metadata exists or some fields could not be read.
        /// </summary>
        public virtual OperationResult Parse()
        {
            try
            {
                // FixResources may return the path of a rewritten ".new" copy; the deserializer
                // reads whichever path comes back, while ManifestFilePath keeps pointing at the
                // original file.
                _imsManifest1P1P2 =
                    new ImsImport_v1p1().Import(
                        FixResources(ManifestFilePath));

                // An empty or missing identifier attribute leaves Identifier unchanged rather than
                // blanking it.
                if (!string.IsNullOrEmpty(_imsManifest1P1P2.identifier))
                    Identifier = _imsManifest1P1P2.identifier;

                // Falls back to the first organization's metadata when the manifest-level block is
                // missing or holds neither a record nor a lom. Only
                // organizations[0].organization[0] is considered.
                if (_imsManifest1P1P2.metadata == null ||
                    (_imsManifest1P1P2.metadata.lom == null &&
                    _imsManifest1P1P2.metadata.@record == null))
                {
                    // Check if metadata present under organizations instead
                    if (_imsManifest1P1P2.organizations.GetLength(0) > 0 &&
                        _imsManifest1P1P2.organizations[0].organization != null &&
                        _imsManifest1P1P2.organizations[0].organization[0] != null)
                    {
                        // Replaces the manifest-level metadata reference with the organization's
                        // own object, so later steps, including SaveMetaData's general import,
                        // work on that same block.
                        _imsManifest1P1P2.metadata = _imsManifest1P1P2.organizations[0].organization[0].metadata;
                    }
                }

                // A location points to a metadata file next to the manifest. The path is built by
                // cutting "imsmanifest.xml" out of the manifest path and turning forward slashes
                // into backslashes, e.g. "C:\pkg\imsmanifest.xml" plus "meta/lom.xml" gives
                // "C:\pkg\meta\lom.xml".
                if (_imsManifest1P1P2.metadata != null && _imsManifest1P1P2.metadata.location != null)
                {
                    // Manifest linking to some external metafile somewhere on disk
                    var fullPath = ManifestFilePath.Replace("imsmanifest.xml", "") +
                                   _imsManifest1P1P2.metadata.location.Replace("/", "\\");

                    // The external file is validated before it is loaded, so an invalid file stops
                    // Parse here without touching any of the title or description properties.
                    var validateResult = _manifestValidator.ValidateManifest(fullPath) ;
                    
                    if (validateResult.Successful != true)
                    {
                        ManifestInformation = _stringLocaliser("ThemaImportManifestInfoV1P1Bad");
                        // The "<br />" separator is for display in the UI, while the log line
                        // below joins the same messages with newlines.
                        ValidationError = validateResult.GetAllMessages("<br />");
                        Log.WarnFormat("Exception occured during import (ManifestType.V1P1)\n{0}", validateResult.GetAllMessages("\n"));
                        // Returns the validator's own result, so callers see its messages rather
                        // than a new error.
                        return validateResult;
                    }
                    
                    // Loads the external file into the same metadata object. A load failure throws
                    // a wrapped exception that the catch below turns into a failed result.
                    _imsManifest1P1P2.metadata = GetExternalMetaFileData(_imsManifest1P1P2.metadata, ManifestFilePath);
                }
            }
            catch (Exception ex)
            {
                // Any exception from reading, deserializing or external loading ends Parse here.
                // Properties already set keep their values, and the exception is carried in the
                // returned result.
                ManifestInformation = _stringLocaliser("ThemaImportManifestInfoV1P1Bad");
                Log.Warn("Exception occured during import (ManifestType.V1P1)", ex);
                return new OperationResult().AddException(ex);
            }

            // A manifest with no metadata anywhere still counts as parsed; only Identifier may
            // have been set, and ManifestInformation stays unset.
            if (_imsManifest1P1P2.metadata == null)
            {
                return new OperationResult().Success();
            }

            // The record form is checked first, so when a block holds both a record and a lom, the
            // lom is ignored for the properties.
            if (_imsManifest1P1P2.metadata.@record != null)
            {
                recordType metaRecord = _imsManifest1P1P2.metadata.@record;

                if (metaRecord.general != null)
                {
                    if (metaRecord.general.title != null)
                        Title = _langStringParser.ParseLangString(metaRecord.general.title.langstring);
                    if (metaRecord.general.description != null)
                        Description = _langStringParser.ParseLangString(metaRecord.general.description[0].langstring);
                }

                

                if (metaRecord.lifecycle != null)
                {
                    // Only the first contribute entry is read, and only when it lists centities.
                    // Title and Author come from different sections and can be set independently.
                    if (metaRecord.lifecycle.contribute != null && metaRecord.lifecycle.contribute[0] != null && metaRecord.lifecycle.contribute[0].centity != null)
                    {
                        contributeType contribute = metaRecord.lifecycle.contribute[0];
                        // Example: vcards "A" and null become "A;" followed by the localized
                        // unknown-entry text.
                        Author = string.Join(";", contribute.centity.Select(c => c.vcard ?? _unknownEntry));

                        if (contribute.date != null && contribute.date.datetimeSpecified)
                        {
                            // datetimeSpecified tells whether the date was present in the XML;
                            // without it the DateTime would hold its default value.
                            CreateDate = contribute.date.datetime.ToShortDateString();
                        }
                    }
                    if (metaRecord.lifecycle.version != null)
                        WbtVersion = _langStringParser.ParseLangString(metaRecord.lifecycle.version, null);
                }
            }
            else if (_imsManifest1P1P2.metadata.lom != null)
            {
                // The lom form (LOM 1.2 types) fills the same properties as the record form, plus
                // LearningObjective and LearningDuration.
                lomType metaLom = _imsManifest1P1P2.metadata.lom;

                if (metaLom.general != null)
                {
                    if (metaLom.general.title != null)
                        Title = _langStringParser.ParseLangString(metaLom.general.title);
                    // Unlike the record branch, description is guarded down to its language
                    // strings, so a missing one leaves Description unset.
                    if (metaLom.general.description != null && metaLom.general.description[0] != null && metaLom.general.description[0].langstring != null)
                        Description = _langStringParser.ParseLangString(metaLom.general.description[0].langstring);
                }

                if (metaLom.lifecycle != null)
                {
                    if (metaLom.lifecycle.contribute != null && metaLom.lifecycle.contribute[0] != null && metaLom.lifecycle.contribute[0].centity != null)
                    {
                        V1P2LomContribute contribute = metaLom.lifecycle.contribute[0];
                        Author = string.Join(";", contribute.centity.Select(c => c.vcard ?? _unknownEntry));

                        // Here datetime is a string, so the null check is enough and the text is
                        // copied without formatting.
                        if (contribute.date != null && contribute.date.datetime != null)
                        {
                            CreateDate = metaLom.lifecycle.contribute[0].date.datetime;
                        }
                    }
                    if (metaLom.lifecycle.version != null)
                        WbtVersion = _langStringParser.ParseLangString(metaLom.lifecycle.version, null);
                }

                // Requires exactly one classification; with zero or several, LearningObjective
                // stays unset.
                if (metaLom.classification != null && metaLom.classification.Length == 1)
                {
                    classificationType classification = metaLom.classification[0];

                    // Both purpose strings must match exactly, case included: source "LOMv1.0" and
                    // value "Educational Objective". Any other purpose leaves LearningObjective
                    // unset.
                    if (classification.description != null &&
                        classification.purpose != null &&
                        classification.purpose.source != null &&
                        classification.purpose.value != null &&
                        !string.IsNullOrEmpty(classification.purpose.source.langstring.Value) &&
                        !string.IsNullOrEmpty(classification.purpose.value.langstring.Value) && 
                        classification.purpose.source.langstring.Value == "LOMv1.0" && 
                        classification.purpose.value.langstring.Value == "Educational Objective")
                    {
                        // Drops null and whitespace-only descriptions. For example "Know X", " "
                        // and "Do Y" become two lines joined by Environment.NewLine.
                        var learningObjectives = classification.description.Where(c => c != null && c.Value != null && c.Value.Trim() != string.Empty).Select(c => c.Value);
                        LearningObjective = string.Join(Environment.NewLine, learningObjectives); 
                    }
                }

                if (metaLom.educational != null && metaLom.educational.typicallearningtime != null)
                {
                    try
                    {
                        // XmlConvert reads an ISO 8601 duration. "PT1H30M" becomes 90 minutes and
                        // "PT2M5S" becomes 2.0833, which Math.Round stores as 2.1.
                        var timeSpan = XmlConvert.ToTimeSpan(metaLom.educational.typicallearningtime.datetime);
                        LearningDuration = Math.Round(timeSpan.TotalMinutes, 1);
                    }
                    catch (FormatException)
                    {
                        // A malformed duration is only logged. LearningDuration keeps its earlier
                        // value and Parse continues to the remaining fields.
                        Log.WarnFormat("Failed to parse valid learning duration from metadata value '{0}'", metaLom.educational.typicallearningtime.datetime);
                    }
                }
            }
            // Both texts report success. The validator's DoValidate answer only chooses between
            // the OK text and the variant that says validation was not done.
            ManifestInformation =
                _stringLocaliser(_manifestValidator.DoValidate(ManifestFilePath) ?
                    "ThemaImportManifestInfoV1P1OK" : "ThemaImportManifestInfoV1P1OK_NoValidation");

            // Extends (non-IMS spec / can be identified by 'ins:' prefix)
            if (_imsManifest1P1P2.metadata.Any != null)
            {
                // Extension elements outside the IMS schema arrive in Any and are matched by their
                // prefixed name, such as "ins:creditpoints".
                XmlElement[] elements = _imsManifest1P1P2.metadata.Any;

                // The null-conditional chain makes CreditPoints null when the element is missing.
                // Only the first matching element counts.
                CreditPoints = elements.FirstOrDefault(x => x.Name == "ins:creditpoints")?.InnerText.GetInt(0);

                XmlElement learningContent = elements.FirstOrDefault(x => x.Name == "ins:learningcontent");
                // The mapping is reversed: the manifest carries the mapped text and the dictionary
                // gives back the value stored in LearningContent.
                if (learningContent != null && !string.IsNullOrEmpty(learningContent.InnerText) && this._reverseLearningContentMapping.ContainsKey(learningContent.InnerText))
                {
                    this.LearningContent = this._reverseLearningContentMapping[learningContent.InnerText];
                }
            }

            return new OperationResult().Success();
        }

        /// <summary>
        /// Copies the parsed properties into a model that the caller passes in; fails only when the
        /// manifest was never deserialized.
        /// </summary>
        public OperationResult PopulateModel(ThemeModel model)
        {
            if (_imsManifest1P1P2 == null)
                return new OperationResult().AddError("Manifest not yet parsed.");

            // A null model is replaced by a local instance, which is filled but not handed back
            // through the result.
            if (model == null)
                model = new ThemeModel();

            model.ManifestId = Identifier;
            model.WbtVersion = WbtVersion;
            model.Title = Title;
            model.Description = Description;
            model.Author = Author;
            model.LearningDuration = LearningDuration;
            model.LearningObjective = LearningObjective;
            model.LearningContent = LearningContent;
            var populateLearningContent = false;

            // EducationTimeMinutes wins over CreditPoints. Credit points become minutes at 45
            // each, so 4 credit points give an EducationTime of 180.
            if (EducationTimeMinutes.HasValue)
            {
                model.EducationTime = EducationTimeMinutes.Value;
                populateLearningContent = true;
            }
            else if (CreditPoints.HasValue)
            {
                model.EducationTime = CreditPoints.Value * 45; // 45 mins per credit point
                populateLearningContent = true;
            }

            // The learning type is filled in only when an education time was set from the manifest
            // and the model has no type yet, so a type the user already chose is kept.
            if (populateLearningContent && !model.LearningTypeId.HasValue)
            {
                //based on Web.Model.AdminTool.LookupLists.LearningTypes lookup values
                model.LearningTypeId = 5;//Kursmodul
            }

            // Creates the nested information object on demand, then overwrites all four of its
            // fields, even with nulls.
            if (model.ManifestInformation == null)
                model.ManifestInformation = new ThemeManifestInformation();

            model.ManifestInformation.ManifestFilePath = ManifestFilePath;
            model.ManifestInformation.CreationDate = CreateDate;
            model.ManifestInformation.Information = ManifestInformation;
            model.ManifestInformation.ValidationError = ValidationError;

            return new OperationResult().Success();
        }

        

        /// <summary>
        /// Writes the whole package to storage for the theme. Order matters: resources first,
        /// because they build the lookups that items need; then organizations and their item trees;
        /// then the theme child count; then the manifest-level metadata. A failed metadata import
        /// returns at once, and rows already written stay.
        /// </summary>
        public virtual OperationResult SaveMetaData(Guid themeGuid, string themeTitle, BOTheme.TrackableHandling? trackableHandling)
        {
            if (_imsManifest1P1P2 == null)
            {
                // Parses lazily, so SaveMetaData can be called on a fresh instance. A failed parse
                // is returned with a leading context message.
                var parseResult = this.Parse();
                if (parseResult.Successful != true)
                {
                    // Inserting at index 0 puts "Saving metadata" before the parse messages, so
                    // the combined text reads from context to cause.
                    parseResult.Messages.Insert(0, "Saving metadata");
                    return parseResult;
                }

                // Guards against a successful parse that left no manifest object, so the loops
                // below can rely on it.
                if (_imsManifest1P1P2 == null)
                    return new OperationResult().AddError("Parse executed but manifest is still null");
            }

            // Maps each resource identifier to its href with backslashes turned into forward
            // slashes; GetImsResource reads it when resolving item hrefs.
            Hashtable htImsResources = new Hashtable();

            // Holds every resource, including those without href, so AddImsItem1p1p2 can read any
            // resource's scormtype. A later resource with the same identifier replaces an earlier
            // one.
            var resourceLookup = new Dictionary<string, resourceType>();
            foreach (resourcesType oResources in _imsManifest1P1P2.resources)
            {
                foreach (resourceType oResource in oResources.resource)
                {
                    resourceLookup[oResource.identifier] = oResource;

                    // Only resources with both href and identifier get their metadata, SCORM type
                    // and hashtable entry stored.
                    if (oResource.href != null && oResource.identifier != null)
                    {
                        if (oResource.metadata != null)
                        {
                            if (oResource.metadata.location != null)
                            {
                                try
                                {
                                    // Failures loading an external resource metadata file are
                                    // swallowed here, so the resource continues with its inline
                                    // metadata. For items and organizations further down, the same
                                    // exception leaves SaveMetaData.
                                    oResource.metadata = GetExternalMetaFileData(oResource.metadata, ManifestFilePath);
                                }
                                catch
                                {
                                }
                            }

                            // As in Parse, a record takes precedence over a lom. Resource metadata
                            // is tagged with the "resource" manifest tag.
                            if (oResource.metadata.@record != null)
                            {
                                var metadataResult = ImportMetadata1p1(oResource.metadata, oResource.identifier, themeGuid, BOThemeManifest.ManifestTags["resource"]);
                                if (metadataResult.Successful != true)
                                    return metadataResult;
                            }
                            else if (oResource.metadata.lom != null)
                            {
                                var metadataResult = ImportMetadata1p2p1(oResource.metadata, oResource.identifier, themeGuid, BOThemeManifest.ManifestTags["resource"]);
                                if (metadataResult.Successful != true)
                                    return metadataResult;
                            }
                        }
                        
                        //metadata not needed for check 'isAsset'
                        
                        ImportScormResourceData(oResource, oResource.identifier, themeGuid, BOThemeManifest.ManifestTags["resource"]);
                        // Hashtable.Add throws on a repeated key, so two resources with the same
                        // identifier and an href end SaveMetaData with an exception rather than a
                        // result.
                        htImsResources.Add(oResource.identifier, oResource.href.Replace("\\", "/"));
                    }
                }
            }

            // The counter restarts for every organizations element and only advances for untitled
            // organizations.
            foreach (organizationsType imsOrgs in _imsManifest1P1P2.organizations)
            {
                // Untitled organizations are named after the theme plus the counter, e.g.
                // "Safety0", then "Safety1".
                int nCourseCounter = 0;
                foreach (organizationType torg in imsOrgs.organization)
                {
                    // Overwritten on each organization; the final value is the identifier later
                    // used for the manifest-level metadata.
                    Identifier = torg.identifier;

                    Guid uidParentID;
                    if (string.IsNullOrEmpty(torg.title))
                    {
                        // Guid.Empty as parent makes the organization a root node of the course
                        // structure. Visibility is true, the href is empty, and 0 goes where
                        // AddImsItem1p1p2 passes its trackable flag.
                        uidParentID = BOThemeManifest.FillCourseStructure(Guid.Empty,
                            themeTitle + (nCourseCounter++), torg.identifier,
                            true, "", 0, themeGuid);
                    }
                    else
                    {
                        uidParentID = BOThemeManifest.FillCourseStructure(Guid.Empty,
                            torg.title, torg.identifier,
                            true, "", 0, themeGuid);
                    }

                    // Defaults are filled before recursion: an empty identifierref keeps
                    // dictionary and hashtable lookups free of null keys, and an unspecified
                    // isvisible becomes true.
                    foreach (itemType imsItem in torg.item)
                    {
                        if (imsItem.identifierref == null)
                            imsItem.identifierref = "";
                        if (!imsItem.isvisibleSpecified)
                            imsItem.isvisible = true;
                        // Builds this item's structure row and, recursively, those of its
                        // children, with the href resolved from the resource map.
                        AddImsItem1p1p2(imsItem,
                            resourceLookup,
                            uidParentID,
                            BOThemeManifest.GetImsResource(htImsResources, imsItem.identifierref),
                            htImsResources,
                            themeGuid,
                            ManifestFilePath);
                        
                        // SCORM item fields are written after the structure row exists, under the
                        // "item" tag.
                        ImportScormItemData(imsItem, imsItem.identifier, themeGuid, BOThemeManifest.ManifestTags["item"]);
                        
                        if (imsItem.metadata != null)
                        {
                            if (imsItem.metadata.location != null)
                            {
                                // Unlike the resource loop, a failing external file here throws
                                // out of SaveMetaData uncaught.
                                imsItem.metadata = GetExternalMetaFileData(imsItem.metadata, ManifestFilePath);
                            }

                            if (imsItem.metadata.@record != null)
                            {
                                var metadataResult = ImportMetadata1p1(imsItem.metadata, imsItem.identifier, themeGuid, BOThemeManifest.ManifestTags["item"]);
                                if (metadataResult.Successful != true)
                                    return metadataResult;
                            }
                            else if (imsItem.metadata.lom != null)
                            {
                                var metadataResult = ImportMetadata1p2p1(imsItem.metadata, imsItem.identifier, themeGuid, BOThemeManifest.ManifestTags["item"]);
                                if (metadataResult.Successful != true)
                                    return metadataResult;
                            }
                        }
                    }

                    // Organization metadata is stored after its items, under the "item" tag and
                    // keyed by the organization identifier.
                    if (torg.metadata != null)
                    {
                        if (torg.metadata.location != null)
                        {
                            torg.metadata = GetExternalMetaFileData(torg.metadata, ManifestFilePath);
                        }

                        if (torg.metadata.@record != null)
                        {
                            var metadataResult = ImportMetadata1p1(torg.metadata, torg.identifier, themeGuid, BOThemeManifest.ManifestTags["item"]);
                            if (metadataResult.Successful != true)
                                return metadataResult;
                        }
                        else if (torg.metadata.lom != null)
                        {
                            var metadataResult = ImportMetadata1p2p1(torg.metadata, torg.identifier, themeGuid, BOThemeManifest.ManifestTags["item"]);
                            if (metadataResult.Successful != true)
                                return metadataResult;
                        }
                    }
                }
            }

            // Runs once all structure rows exist, so the count covers every organization and item
            // written above.
            BOThemeManifest.UpdateThemeChildCount(themeGuid, trackableHandling);

            // Manifest-level metadata is stored last, under the "general" tag and keyed by the
            // last organization's identifier.
            if (_imsManifest1P1P2.metadata != null)
            {
                if (_imsManifest1P1P2.metadata.@record != null)
                {
                    var metadataResult = ImportMetadata1p1(_imsManifest1P1P2.metadata, Identifier, themeGuid, BOThemeManifest.ManifestTags["general"]);
                    if (metadataResult.Successful != true)
                        return metadataResult;
                }
                else if (_imsManifest1P1P2.metadata.lom != null)
                {
                    var metadataResult = ImportMetadata1p2p1(_imsManifest1P1P2.metadata, Identifier, themeGuid, BOThemeManifest.ManifestTags["general"]);
                    if (metadataResult.Successful != true)
                        return metadataResult;
                }
            }

            return new OperationResult().Success();
        }

        /// <summary>
        /// Restores the display properties from previously stored metadata instead of the file.
        /// Only database errors are turned into a failed result; other exceptions propagate.
        /// </summary>
        public OperationResult LoadMetaData(Guid themeGuid)
        {
            try
            {
                Title = BOTheme.GetLomMetadataByTheme(themeGuid, "title", "general", "general");
                Description = BOTheme.GetLomMetadataByTheme(themeGuid, "description", "general", "general");
                Author = BOTheme.GetLomMetadataByTheme(themeGuid, "author", "general", "general");
                Identifier = BOTheme.GetLomMetadataByTheme(themeGuid, "identifier", "general", "general");
                // The stored duration text is converted back to minutes, matching the unit that
                // Parse fills from the file.
                LearningDuration = BOThemeManifest.GetTotalMinutesFromMetadataDuration(BOTheme.GetLomMetadataByTheme(themeGuid, "typicallearningtime", "general", "educational"));
                WbtVersion = BOTheme.GetLomMetadataByTheme(themeGuid, "version", "general", "lifecycle");
            }
            catch (DatabaseException ex)
            {
                return new OperationResult().AddException(ex);
            }

            return new OperationResult().Success();
        }

        #region import stuff

        /// <summary>
        /// Rewrites the manifest XML before deserialization. It copies the first organization's
        /// metadata to the top of the manifest and copies each resource's metadata into the items
        /// that reference it. The result is saved as "&lt;path&gt;.new" only when something
        /// changed; any error returns the original path unchanged.
        /// </summary>
        private static string FixResources(string manifestPath)
        {
            bool manifestChanged = false;
            XmlDocument imsDocument = new XmlDocument();

            try
            {
                imsDocument.Load(manifestPath);

                // copy the metadata found in organzations' first organization over to the manifest
                XmlNodeList organization = imsDocument.GetElementsByTagName("organization");

                // GetElementsByTagName searches the whole document by name, so organization[0] is
                // the first organization in document order, wherever it is nested.
                if (organization.Count > 0)
                {
                    foreach (XmlNode node in organization[0].ChildNodes)
                    {
                        // Index 1 is expected to be the manifest element, with the XML declaration
                        // at index 0. Without a declaration the name check fails and nothing is
                        // copied.
                        if (node.Name == "metadata" && imsDocument.ChildNodes.Count>1 && imsDocument.ChildNodes[1].Name == "manifest")
                        {
                            XmlNode manifestNode = imsDocument.ChildNodes[1];
                            // An existing metadata element is removed only when it is the
                            // manifest's first child; the copy then takes that first position.
                            if (manifestNode.ChildNodes.Count > 0 && manifestNode.ChildNodes[0].Name == "metadata")
                            {
                                manifestNode.RemoveChild(manifestNode.ChildNodes[0]);
                            }
                            if (manifestNode.ChildNodes.Count > 0)
                                manifestNode.InsertBefore(node.Clone(), manifestNode.FirstChild);
                            else
                                manifestNode.AppendChild(node.Clone());
                            manifestChanged = true;
                        }
                    }
                }

                // copy metadata from resource over to item
                Dictionary<string, XmlNode> resources = new Dictionary<string, XmlNode>();
                // Resources are indexed by identifier; one repeated later in the document replaces
                // the earlier entry.
                foreach (XmlNode resource in imsDocument.GetElementsByTagName("resource"))
                {
                    if (resource.Attributes != null && resource.Attributes["identifier"] != null)
                        resources[resource.Attributes["identifier"].Value] = resource;
                }

                foreach (XmlNode item in imsDocument.GetElementsByTagName("item"))
                {
                    if (item.Attributes != null && item.Attributes["identifierref"] != null)
                    {
                        var key = item.Attributes["identifierref"].Value;
                        if (resources.ContainsKey(key))
                        {
                            XmlNode resource = resources[key];
                            if (resource != null)
                            {
                                foreach (XmlNode resourceNode in resource.ChildNodes)
                                {
                                    if (resourceNode.Name == "metadata")
                                    {
                                        // Finds where the copied metadata goes: title and nested
                                        // item children are skipped, and the first other child
                                        // decides. Children [title, item] get the metadata
                                        // appended. [title, metadata] keeps the item's own
                                        // metadata unchanged. [title, prerequisites] gets it
                                        // inserted before prerequisites.
                                        bool firstAppend = true;
                                        foreach (XmlNode node in item.ChildNodes)
                                        {
                                            if (node.Name == "title" || node.Name == "item")
                                                continue;

                                            firstAppend = false;
                                            if (node.Name != "metadata")
                                            {
                                                item.InsertBefore(resourceNode.Clone(), node);
                                                manifestChanged = true;
                                            }
                                            break;
                                        }
                                        if (firstAppend)
                                        {
                                            item.AppendChild(resourceNode.Clone());
                                            manifestChanged = true;
                                        }
                                        // Only the resource's first metadata child is copied; the
                                        // break stops the search.
                                        break;
                                    }
                                }
                            }
                        }
                    }
                }

                // With no change the original file is used, so no ".new" file is written.
                if (!manifestChanged)
                    return manifestPath;

                Log.Info("FixResources() modified the manifest file during import.");

                // File.Delete does not throw for a missing file, so an earlier ".new" copy is
                // replaced and a first run still works. E.g. "C:\pkg\imsmanifest.xml" is saved as
                // "C:\pkg\imsmanifest.xml.new".
                var newFileName = manifestPath + ".new";
                File.Delete(newFileName);
                imsDocument.Save(newFileName);

                return newFileName;
            }
            catch (Exception ex)
            {
                // Any XML or file error is logged at debug level only, and the unmodified manifest
                // is deserialized instead.
                Log.Debug("Caught exception:", ex);
                return manifestPath;
            }
        }
        
        /// <summary>
        /// Writes one metadata row per non-null language string under the given parent. The
        /// language comes from GetIMSLanguage with defaultLangId as fallback. Returns false without
        /// writing when LomIds has no entry for lomName.
        /// </summary>
        private bool FillLangMetaData(string lomName, Guid parentMetadataSectionId, Guid newCourseGuid, string manifestIdentifier, Guid manifestTagId, langstringType[] langStrings, int defaultLangId)
        {
            Guid lomId;
            if (!BOThemeManifest.LomIds.TryGetValue(lomName, out lomId))
                return false;

            foreach (var langString in langStrings)
            {
                if (langString.Value != null)
                {
                    BOThemeManifest.FillMetaDataStructure(parentMetadataSectionId, newCourseGuid, lomId
                        , BOThemeManifest.GetIMSLanguage(langString.lang, defaultLangId), langString.Value, manifestIdentifier, manifestTagId);
                }
            }
            return true;
        }

        /// <summary>
        /// Stores a record-form metadata block. Each present section gets a root row whose parent
        /// is Guid.Empty, and its fields become child rows under that root. A section whose root id
        /// is missing from LomIds fails the whole import; a missing child id only skips that field.
        /// </summary>
        private OperationResult ImportMetadata1p1(metadataType imsMetadata, string sManifestIdentifier, Guid uidNewCourseGuid, Guid uidManifestItem)
        {
            // Stays Guid.Empty when the record has no general section.
            Guid uidParentID = Guid.Empty;

            if (imsMetadata.@record != null)
            {

                if (imsMetadata.@record.general != null)
                {
                    Guid tmpLomId;

                    // general - root
                    if (BOThemeManifest.LomIds.TryGetValue("general", out tmpLomId))
                    {
                        // Root rows carry a fixed marker text such as "general-root" and language
                        // 0; the returned id becomes the parent of every general field below.
                        uidParentID = BOThemeManifest.FillMetaDataStructure(Guid.Empty, uidNewCourseGuid,
                            tmpLomId
                            , 0, "general-root", sManifestIdentifier, uidManifestItem);
                    }
                    else
                    {
                        return new OperationResult().AddError("General LOM not found!");
                    }
                    //CatalogEntry
                    if (imsMetadata.@record.general.catalogentry != null && BOThemeManifest.LomIds.TryGetValue("catalog", out var tmpCatalogLomId) && BOThemeManifest.LomIds.TryGetValue("catalogentry", out var tmpCatalogEntryLomId))
                    {
                        // Catalog entries need both the "catalog" and "catalogentry" ids; if
                        // either is missing the whole block is skipped without error.
                        foreach (var catalogentry in imsMetadata.@record.general.catalogentry)
                        {
                            if (catalogentry.catalogue == null)
                            {
                                // A catalogentry without a catalogue or without entries aborts the
                                // import with an error naming the item; rows written before this
                                // point remain.
                                return new OperationResult().AddError($"Found a catalogEntry without a catalog in item {sManifestIdentifier}");
                            }
                            if (catalogentry.entry == null)
                            {
                                return new OperationResult().AddError($"Found a catalogEntry without a entry in item {sManifestIdentifier}");
                            }

                            // The catalog row holds the catalogue name, and each entry language
                            // string becomes a child row that is also registered through
                            // CreateCatalogEntry with the catalogue and entry text.
                            var newcatalogParentId = BOThemeManifest.FillMetaDataStructure(uidParentID, uidNewCourseGuid,
                            tmpCatalogLomId
                            , 0, catalogentry.catalogue, sManifestIdentifier, uidManifestItem);

                            foreach (langstringType entry in catalogentry.entry)
                            {
                                if (entry.Value != null)
                                {
                                    // An entry without a lang attribute is stored with language 0
                                    // instead of calling GetIMSLanguage.
                                    var lang = entry.lang != null ? BOThemeManifest.GetIMSLanguage(entry.lang, 0) : 0;
                                    var newEntryId = BOThemeManifest.FillMetaDataStructure(newcatalogParentId, uidNewCourseGuid,
                                        tmpCatalogEntryLomId
                                        , lang, entry.Value, sManifestIdentifier, uidManifestItem);

                                    BOThemeManifest.CreateCatalogEntry(newEntryId,
                                        catalogentry.catalogue,
                                        entry.Value);
                                }
                            }
                        }
                    }

                    if (imsMetadata.@record.general.identifier != null && BOThemeManifest.LomIds.TryGetValue("identifier", out var tmpIdentifierLomId))
                    {
                        BOThemeManifest.FillMetaDataStructure(uidParentID, uidNewCourseGuid, tmpIdentifierLomId
                                , 0, imsMetadata.@record.general.identifier.ToString(), sManifestIdentifier, uidManifestItem);
                    }

                    // Title
                    if (imsMetadata.@record.general.title != null)
                    {
                        // FillLangMetaData's return value is not checked, so a missing "title" id
                        // just skips the title rows.
                        FillLangMetaData("title", uidParentID, uidNewCourseGuid, sManifestIdentifier, uidManifestItem, imsMetadata.@record.general.title.langstring, 0);
                    }

                    // Description 
                    if (imsMetadata.@record.general.description != null && BOThemeManifest.LomIds.TryGetValue("description", out var tmpDescLomId))
                    {
                        foreach (var description in imsMetadata.@record.general.description)
                        {
                            foreach (langstringType langstring in description.langstring)
                            {
                                if (langstring.Value != null)
                                {
                                    int nLangID = BOThemeManifest.GetIMSLanguage(langstring.lang, 0);
                                    // Bare line feeds become CRLF, e.g. "a\nb" becomes "a\r\nb";
                                    // text that already holds "\r\n" gains an extra "\r".
                                    string stmp = langstring.Value.Replace("\n", "\r\n");
                                    BOThemeManifest.FillMetaDataStructure(uidParentID, uidNewCourseGuid, tmpDescLomId
                                        , nLangID, stmp, sManifestIdentifier, uidManifestItem);
                                }
                            }

                        }
                    }

                    // Keywords
                    if (imsMetadata.@record.general.keywords != null && BOThemeManifest.LomIds.TryGetValue("keyword", out var tmpKeywordLomId))
                    {
                        // Each keywords element carries a single language string here, and its
                        // value is trimmed before storing.
                        foreach (keywordsType keywordsType in imsMetadata.@record.general.keywords)
                        {
                            if (keywordsType.langstring != null && keywordsType.langstring.Value != null)
                            {
                                BOThemeManifest.FillMetaDataStructure(uidParentID, uidNewCourseGuid, tmpKeywordLomId
                                    , BOThemeManifest.GetIMSLanguage(keywordsType.langstring.lang, 0), keywordsType.langstring.Value.Trim(),
                                    sManifestIdentifier, uidManifestItem);
                            }
                        }
                    }

                    // Coverage
                    if (imsMetadata.@record.general.coverage != null && BOThemeManifest.LomIds.TryGetValue("coverage", out var tmpCoverageLomId))
                    {
                        foreach (coverageType coverageType in imsMetadata.@record.general.coverage)
                        {
                            foreach (langstringType coverageLang in coverageType.langstring)
                            {
                                if (coverageLang.Value != null)
                                {
                                    BOThemeManifest.FillMetaDataStructure(uidParentID, uidNewCourseGuid,
                                        tmpCoverageLomId
                                        , BOThemeManifest.GetIMSLanguage(coverageLang.lang, 0), coverageLang.Value, sManifestIdentifier, uidManifestItem);

                                }
                            }
                        }
                    }

                    if (imsMetadata.@record.general.language != null && BOThemeManifest.LomIds.TryGetValue("language", out var tmpLanguageLomId))
                    {
                        // Language codes are plain strings, stored with language 0.
                        foreach (string language in imsMetadata.@record.general.language)
                        {
                            BOThemeManifest.FillMetaDataStructure(uidParentID, uidNewCourseGuid, tmpLanguageLomId
                                , 0, language, sManifestIdentifier, uidManifestItem);
                        }
                    }

                    if (imsMetadata.@record.general.structure != null && BOThemeManifest.LomIds.TryGetValue("structure", out var tmpStructureLomId))
                    {
                        foreach (var structure in imsMetadata.@record.general.structure)
                        {
                            if (structure.Value != null)
                            {
                                int nLangID = BOThemeManifest.GetIMSLanguage(structure.lang, 0);
                                BOThemeManifest.FillMetaDataStructure(uidParentID, uidNewCourseGuid, tmpStructureLomId
                                        , nLangID, structure.Value, sManifestIdentifier, uidManifestItem);
                            }
                        }
                    }
                    // The record form keeps aggregation level as plain text, stored unchanged with
                    // language 0.
                    if (imsMetadata.@record.general.aggregationlevel != null)
                    {
                        string aggregationLevelValue = imsMetadata.@record.general.aggregationlevel;
                        if (BOThemeManifest.LomIds.TryGetValue("aggregationlevel", out var tmpAggregationLevelLomId))
                        {
                            BOThemeManifest.FillMetaDataStructure(uidParentID, uidNewCourseGuid,
                                tmpAggregationLevelLomId
                                , 0, aggregationLevelValue, sManifestIdentifier, uidManifestItem);
                        }
                    }
                }
                
                if (imsMetadata.@record.educational != null)
                {
                    Guid parentURID;
                    // educational - root
                    if (BOThemeManifest.LomIds.TryGetValue("educational", out var tmpEducationalLomId))
                    {
                        // Educational fields are parented under this root, separate from the
                        // general root.
                        parentURID = BOThemeManifest.FillMetaDataStructure(Guid.Empty, uidNewCourseGuid, tmpEducationalLomId
                            , 0, "educational-root", sManifestIdentifier, uidManifestItem);
                    }
                    else
                    {
                        return new OperationResult().AddError("Educational LOM not found!");
                    }

                    if (imsMetadata.@record.educational.difficulty != null && BOThemeManifest.LomIds.TryGetValue("difficulty", out var tmpDifficultyLomId))
                    {
                        string value = imsMetadata.@record.educational.difficulty;
                        BOThemeManifest.FillMetaDataStructure(parentURID, uidNewCourseGuid,
                            tmpDifficultyLomId
                            , 0, value, sManifestIdentifier, uidManifestItem);
                    }

                    if (imsMetadata.@record.educational.typicallearningtime != null && BOThemeManifest.LomIds.TryGetValue("typicallearningtime", out var tmpTypLearnTimeLomId))
                    {
                        // The record form stores the duration through durtime, converted by
                        // GetDurationValue before writing.
                        var val = imsMetadata.@record.educational.typicallearningtime;
                        BOThemeManifest.FillMetaDataStructure(parentURID, uidNewCourseGuid,
                            tmpTypLearnTimeLomId
                            , 0, BOThemeManifest.GetDurationValue(val.durtime), sManifestIdentifier, uidManifestItem);
                    }

                    // Learning Resource Type
                    if (imsMetadata.@record.educational.learningresourcetype != null && BOThemeManifest.LomIds.TryGetValue("learningresourcetype", out var tmpLearnResTLomId))
                    {
                        foreach (learningresourcetypeType learningresourcetype in imsMetadata.@record.educational.learningresourcetype)
                        {
                            foreach (langstringType langstring in learningresourcetype.langstring)
                            {
                                if (langstring.Value != null)
                                {
                                    int nLangID = BOThemeManifest.GetIMSLanguage(langstring.lang, 0);
                                    string stmp = langstring.Value;
                                    BOThemeManifest.FillMetaDataStructure(parentURID, uidNewCourseGuid,
                                        tmpLearnResTLomId
                                        , nLangID, stmp, sManifestIdentifier, uidManifestItem);

                                    // Each stored learning resource type is also offered to
                                    // ConditionallyUpdateThemeStructure for the structure node
                                    // with this identifier.
                                    BOThemeManifest.ConditionallyUpdateThemeStructure(uidNewCourseGuid, sManifestIdentifier, stmp);
                                }
                            }
                        }
                    }

                }
                
                if (imsMetadata.@record.lifecycle != null)
                {
                    Guid lifecycleparentID;
                    // Lifecycle - root
                    if (BOThemeManifest.LomIds.TryGetValue("lifecycle", out var tmpLifecycleLomId))
                    {
                        // Lifecycle fields hang off this root; a missing "lifecycle" id fails the
                        // import even if general and educational were already stored.
                        lifecycleparentID = BOThemeManifest.FillMetaDataStructure(Guid.Empty, uidNewCourseGuid, tmpLifecycleLomId
                            , 0, "lifecycle-root", sManifestIdentifier, uidManifestItem);
                    }
                    else
                    {
                        return new OperationResult().AddError("Lifecycle LOM not found!");
                    }

                    // Version
                    if (imsMetadata.@record.lifecycle.version != null && BOThemeManifest.LomIds.TryGetValue("version", out var tmpVersionLomId))
                    {
                        // One row per non-null version language string, each with its own language
                        // id.
                        foreach (langstringType version in imsMetadata.@record.lifecycle.version)
                        {
                            if (version.Value != null)
                            {
                                int nLangID = BOThemeManifest.GetIMSLanguage(version.lang, 0);
                                string stmp = version.Value;
                                BOThemeManifest.FillMetaDataStructure(lifecycleparentID, uidNewCourseGuid,
                                    tmpVersionLomId
                                    , nLangID, stmp, sManifestIdentifier, uidManifestItem);
                            }
                        }
                    }
                    // import status
                    if (imsMetadata.@record.lifecycle.status != null)
                    {
                        FillLangMetaData("status", lifecycleparentID, uidNewCourseGuid, sManifestIdentifier, uidManifestItem, imsMetadata.@record.lifecycle.status, 0);
                    }
                    // import Lifecycle - Contribute 
                    if (imsMetadata.@record.lifecycle.contribute != null)
                    {
                        // The ids are looked up once before the loop. TryGetValue leaves
                        // Guid.Empty for a missing name, which the Equals(Guid.Empty) checks below
                        // use to skip that part.
                        BOThemeManifest.LomIds.TryGetValue("role", out var hRole);
                        BOThemeManifest.LomIds.TryGetValue("centity", out var tmpCentityId);
                        BOThemeManifest.LomIds.TryGetValue("vcard", out var tmpVCardID);
                        BOThemeManifest.LomIds.TryGetValue("date", out var tmpDateId);
                        BOThemeManifest.LomIds.TryGetValue("datetime", out var tmpDateTimeID);
                        BOThemeManifest.LomIds.TryGetValue("description", out var tmpDescriptionId);

                        if (BOThemeManifest.LomIds.TryGetValue("contribute", out var tmpContributeLomId))
                        {
                            foreach (contributeType contribute in imsMetadata.@record.lifecycle.contribute)
                            {
                                // Every contribute gets an empty group row; role, centity and date
                                // rows are attached beneath it.
                                Guid uidContribute = BOThemeManifest.FillMetaDataStructure(lifecycleparentID, uidNewCourseGuid,
                                    tmpContributeLomId
                                    , 0, "", sManifestIdentifier, uidManifestItem);

                                // a Contribute entry ALWAYS have a contribute element bacause that is mandatory in the IMS specification
                                // centity and date are optional so they are contained within an if clause
                                roleType roleType = contribute.role;

                                if (roleType != null && hRole.Equals(Guid.Empty) == false)
                                {
                                    BOThemeManifest.FillMetaDataStructure(uidContribute, uidNewCourseGuid, hRole
                                        , BOThemeManifest.GetIMSLanguage(roleType.langstring.lang, 0), roleType.langstring.Value, sManifestIdentifier, uidManifestItem);
                                }

                                // The centity group row is written only when both the centity and
                                // vcard ids exist. Then one vcard row per centity goes under it.
                                if (tmpCentityId.Equals(Guid.Empty) == false && contribute.centity != null &&
                                    tmpVCardID.Equals(Guid.Empty) == false)
                                {
                                    Guid centityParentId = BOThemeManifest.FillMetaDataStructure(uidContribute, uidNewCourseGuid, tmpCentityId
                                        , 0, "", sManifestIdentifier, uidManifestItem);
                                    foreach (centityType centity in contribute.centity)
                                    {
                                        BOThemeManifest.FillMetaDataStructure(centityParentId, uidNewCourseGuid, tmpVCardID
                                            , 0, centity.vcard, sManifestIdentifier, uidManifestItem);
                                    }
                                }

                                if (contribute.date != null && tmpDateId.Equals(Guid.Empty) == false)
                                {
                                    Guid dateParentId = BOThemeManifest.FillMetaDataStructure(uidContribute, uidNewCourseGuid,
                                        tmpDateId
                                        , 0, "", sManifestIdentifier, uidManifestItem);

                                    if (!tmpDateTimeID.Equals(Guid.Empty))
                                    {
                                        // In the record form datetime is a DateTime, so ToString
                                        // writes it in the current culture's format.
                                        BOThemeManifest.FillMetaDataStructure(dateParentId, uidNewCourseGuid,
                                            tmpDateTimeID
                                            , 0, contribute.date.datetime.ToString(), sManifestIdentifier, uidManifestItem);
                                    }
                                    if (contribute.date.description != null && !tmpDescriptionId.Equals(Guid.Empty))
                                    {
                                        foreach (langstringType desc in contribute.date.description.langstring)
                                        {
                                            BOThemeManifest.FillMetaDataStructure(dateParentId, uidNewCourseGuid, tmpDescriptionId,
                                                BOThemeManifest.GetIMSLanguage(desc.lang, 0), desc.Value, sManifestIdentifier, uidManifestItem);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                
                // Metametadata, SCORM and rights lookups use GetImsMetaDatumID instead of LomIds;
                // Guid.Empty again means "not configured".
                if (imsMetadata.@record.metametadata != null)
                {
                    Guid mmmParentID;

                    // metametadata - root
                    var hMetaMeta = BOThemeManifest.GetImsMetaDatumID("metametadata");
                    if (hMetaMeta.Equals(Guid.Empty) == false)
                    {
                        mmmParentID = BOThemeManifest.FillMetaDataStructure(Guid.Empty, uidNewCourseGuid,
                            hMetaMeta
                            , 0, "metametadata-root", sManifestIdentifier, uidManifestItem);
                    }
                    else
                    {
                        return new OperationResult().AddError("Metametadata LOM not found!");
                    }

                    // The identifier object is stored through ToString, with language 0.
                    if (imsMetadata.@record.metametadata.identifier != null)
                    {
                        Guid tmpIdInMetaMeta = BOThemeManifest.GetImsMetaDatumID("identifier");
                        if (tmpIdInMetaMeta.Equals(Guid.Empty) == false)
                        {
                            var value = imsMetadata.@record.metametadata.identifier;
                            BOThemeManifest.FillMetaDataStructure(mmmParentID, uidNewCourseGuid,
                                tmpIdInMetaMeta
                                , 0, value.ToString(), sManifestIdentifier, uidManifestItem);
                        }
                    }

                    if (imsMetadata.@record.metametadata.catalogentry != null)
                    {
                        foreach (catalogentryType cEntry in imsMetadata.@record.metametadata.catalogentry)
                        {
                            var tmpCatalogIDInMetaMeta = BOThemeManifest.GetImsMetaDatumID("catalog");
                            if (!tmpCatalogIDInMetaMeta.Equals(Guid.Empty))
                            {
                                Guid uidCentryParentID =
                                    BOThemeManifest.FillMetaDataStructure(uidParentID, uidNewCourseGuid, tmpCatalogIDInMetaMeta, 0, cEntry.catalogue, sManifestIdentifier, uidManifestItem);
                                // Entries without a lang attribute get language 0. Null values are
                                // skipped, and each stored entry is also registered as a catalog
                                // entry.
                                foreach (langstringType entry in cEntry.entry)
                                {
                                    tmpCatalogIDInMetaMeta =
                                        BOThemeManifest.GetImsMetaDatumID("catalogentry");

                                    var lang = entry.lang != null ? BOThemeManifest.GetIMSLanguage(entry.lang, 0) : 0;

                                    if (entry.Value != null)
                                    {

                                        BOThemeManifest.CreateCatalogEntry(
                                            BOThemeManifest.FillMetaDataStructure(uidCentryParentID, uidNewCourseGuid, tmpCatalogIDInMetaMeta, lang,
                                                entry.Value, sManifestIdentifier, uidManifestItem), cEntry.catalogue, entry.Value);
                                    }
                                }
                            }
                        }
                    }

                    // - Contribute
                    if (imsMetadata.@record.metametadata.contribute != null)
                    {
                        // Each contribute entry repeats the contribute, role, centity and date
                        // lookups; a missing id skips only that part.
                        foreach (contributeType contribute in imsMetadata.@record.metametadata.contribute)
                        {
                            Guid tmpContributeElement = BOThemeManifest.GetImsMetaDatumID("contribute");
                            if (tmpContributeElement.Equals(Guid.Empty) == false)
                            {
                                Guid uidContribute = BOThemeManifest.FillMetaDataStructure(mmmParentID, uidNewCourseGuid, tmpContributeElement
                                    , 0, "", sManifestIdentifier, uidManifestItem);

                                // a Contribute entry ALWAYS have a contribute element because that is mandatory in the IMS specification
                                // centity and date are optional so they are contained within an if clause
                                roleType roleType = contribute.role;

                                tmpContributeElement = BOThemeManifest.GetImsMetaDatumID("role");
                                if (tmpContributeElement.Equals(Guid.Empty) == false)
                                {
                                    int nLangID = BOThemeManifest.GetIMSLanguage(roleType.langstring.lang, 0);
                                    BOThemeManifest.FillMetaDataStructure(uidContribute, uidNewCourseGuid, tmpContributeElement
                                        , nLangID, roleType.langstring.Value, sManifestIdentifier, uidManifestItem);
                                }
                                tmpContributeElement = BOThemeManifest.GetImsMetaDatumID("centity");
                                if (tmpContributeElement.Equals(Guid.Empty) == false && contribute.centity != null)
                                {
                                    Guid hCentity = BOThemeManifest.FillMetaDataStructure(uidContribute, uidNewCourseGuid, tmpContributeElement
                                        , 0, "", sManifestIdentifier, uidManifestItem);
                                    foreach (centityType centity in contribute.centity)
                                    {
                                        tmpContributeElement = BOThemeManifest.GetImsMetaDatumID("vcard");
                                        if (tmpContributeElement.Equals(Guid.Empty) == false)
                                        {
                                            BOThemeManifest.FillMetaDataStructure(hCentity, uidNewCourseGuid, tmpContributeElement
                                                , 0, centity.vcard, sManifestIdentifier, uidManifestItem);
                                        }
                                    }
                                }
                                tmpContributeElement = BOThemeManifest.GetImsMetaDatumID("date");
                                if (tmpContributeElement.Equals(Guid.Empty) == false && contribute.date != null)
                                {
                                    Guid hMmMetaDate = BOThemeManifest.FillMetaDataStructure(uidContribute, uidNewCourseGuid, tmpContributeElement
                                        , 0, "", sManifestIdentifier, uidManifestItem);
                                    tmpContributeElement = BOThemeManifest.GetImsMetaDatumID("datetime");
                                    if (tmpContributeElement.Equals(Guid.Empty) == false)
                                    {
                                        BOThemeManifest.FillMetaDataStructure(hMmMetaDate, uidNewCourseGuid, tmpContributeElement
                                            , 0, contribute.date.datetime.ToString(), sManifestIdentifier, uidManifestItem);
                                    }
                                    tmpContributeElement = BOThemeManifest.GetImsMetaDatumID("description");
                                    if (tmpContributeElement.Equals(Guid.Empty) == false)
                                    {
                                        if (contribute.date.description != null)
                                        {
                                            foreach (langstringType description in contribute.date.description.langstring)
                                            {
                                                int nLangID =
                                                    BOThemeManifest.GetIMSLanguage(description.lang, 0);
                                                BOThemeManifest.FillMetaDataStructure(hMmMetaDate, uidNewCourseGuid, tmpContributeElement
                                                    , nLangID, description.Value, sManifestIdentifier, uidManifestItem);
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        // no test if has to be here because: If <metametadata> element is present ==> metadatascheme MUST be present  
                        if (imsMetadata.@record.metametadata.metadatascheme != null)
                        {
                            // All metadatascheme strings are stored as separate rows under the
                            // metametadata root.
                            Guid tmpMetaElement = BOThemeManifest.GetImsMetaDatumID("metadatascheme");
                            if (tmpMetaElement.Equals(Guid.Empty) == false)
                            {
                                foreach (string metadatascheme in imsMetadata.@record.metametadata.metadatascheme)
                                {
                                    BOThemeManifest.FillMetaDataStructure(mmmParentID, uidNewCourseGuid, tmpMetaElement
                                        , 0, metadatascheme, sManifestIdentifier, uidManifestItem);
                                }
                            }
                        }
                        // no test if has to be here because: If <metametadata> element is present ==> language MUST be present  
                        if (imsMetadata.@record.metametadata.language != null)
                        {
                            Guid tmpMetaElement = BOThemeManifest.GetImsMetaDatumID("language");
                            if (tmpMetaElement.Equals(Guid.Empty) == false)
                            {
                                BOThemeManifest.FillMetaDataStructure(mmmParentID, uidNewCourseGuid, tmpMetaElement
                                    , 0, imsMetadata.@record.metametadata.language, sManifestIdentifier, uidManifestItem);
                            }
                        }
                    }
                }
                if (imsMetadata.@record.rights != null)
                {
                    // Rights is the last record section; a missing "rights" id fails the import
                    // after all other sections were stored.
                    Guid parentform = BOThemeManifest.GetImsMetaDatumID("rights");
                    if (parentform.Equals(Guid.Empty) == false)
                    {
                        //'*** Render the root rights element
                        parentform = BOThemeManifest.FillMetaDataStructure(Guid.Empty, uidNewCourseGuid,
                            parentform
                            , 0, "rights-root", sManifestIdentifier, uidManifestItem);
                    }
                    else
                    {
                        return new OperationResult().AddError("rights LOM not found!");
                    }
                    //'* Continue if rights has any element
                    if (imsMetadata.@record.rights.description != null)
                    {
                        //'*** Render the access conditions sub element
                        Guid rightsaccesssub = BOThemeManifest.GetImsMetaDatumID("description");
                        if (rightsaccesssub.Equals(Guid.Empty) == false)
                        {
                            // Each non-null access-condition string becomes a description row
                            // under the rights root, with its resolved language.
                            foreach (langstringType accesscond in imsMetadata.@record.rights.description.langstring)
                            {
                                if (accesscond.Value != null)
                                {
                                    int nLangID = BOThemeManifest.GetIMSLanguage(accesscond.lang, 0);
                                    BOThemeManifest.FillMetaDataStructure(parentform, uidNewCourseGuid,
                                        rightsaccesssub
                                        , nLangID, accesscond.Value, sManifestIdentifier, uidManifestItem);
                                }
                            }
                        }
                    }
                }
            }
            return new OperationResult().Success();
        }

        /// <summary>
        /// Writes one structure row for an item and recurses into its children, passing the new row
        /// as their parent. The resource lookup supplies the SCORM type; the href comes from the
        /// caller, already resolved.
        /// </summary>
        private void AddImsItem1p1p2(itemType imsItem, Dictionary<string, resourceType> resourceLookup, Guid uidParentID, string sHref, Hashtable htImsResources, Guid uidCourseGuid, string sManifestPath)
        {
            // An item whose identifierref matches no resource has no current resource, so only its
            // own attributes decide whether it is trackable.
            resourceType currentResource = null;
            if (resourceLookup.ContainsKey(imsItem.identifierref))
                currentResource = resourceLookup[imsItem.identifierref];

            // Visible unless isvisible is false; callers set isvisible to true when the attribute
            // was not specified.
            bool bValue = true;
            if (imsItem.isvisible.Equals(null) == false && imsItem.isvisible == false)
            {
                bValue = false;
            }

            if (imsItem.title == null)
            {
                // An item without a title gets a generated one, e.g. "title not supplied.
                // Identifier: ITEM_7". The text is written back into the manifest object.
                imsItem.title = "title not supplied. Identifier: " + imsItem.identifier;
            }

            // Trimmed launch parameters are added as a query string. "page.html" with "a=1" gives
            // "page.html?a=1", and "page.html?x=2" gives "page.html?x=2&a=1".
            if (imsItem.parameters != null && imsItem.parameters.Trim().Equals(string.Empty) == false)
            {
                if (sHref.IndexOf("?", StringComparison.InvariantCulture) < 0)
                    sHref = sHref + "?" + imsItem.parameters.Trim();
                else
                    sHref = sHref + "&" + imsItem.parameters.Trim();
            }

            var isTrackable = 1;
            // The item becomes untrackable (0) when any of the three trackable attributes is
            // "false" in any case, or when its resource has scormtype "asset", compared ignoring
            // case.
            if ((imsItem.trackable_v1 != null && imsItem.trackable_v1.ToLower() == "false") || (imsItem.trackable_v2 != null && imsItem.trackable_v2.ToLower() == "false") || (imsItem.trackable_WELRODOR_IDD != null && imsItem.trackable_WELRODOR_IDD.ToLower() == "false") || (currentResource != null && currentResource.scormtype != null && currentResource.scormtype.Equals("asset", StringComparison.InvariantCultureIgnoreCase)))
            {
                isTrackable = 0;
            }

            // The returned id is the parent that every child row of this item uses.
            Guid uidItemParent = BOThemeManifest.FillCourseStructure(uidParentID,
                imsItem.title, imsItem.identifier
                , bValue, sHref, isTrackable, uidCourseGuid);
            
            if (imsItem.item != null)//If subitems exist, process them
            {
                // Children receive the same defaults as top-level items before recursion, then
                // their SCORM data and metadata are stored in the same order as in SaveMetaData.
                foreach (itemType tItem in imsItem.item)
                {
                    if (tItem.identifierref == null)
                        tItem.identifierref = "";
                    if (!tItem.isvisibleSpecified)
                        tItem.isvisible = true;
                    AddImsItem1p1p2(tItem, resourceLookup, uidItemParent,
                        BOThemeManifest.GetImsResource(htImsResources, tItem.identifierref),
                        htImsResources, uidCourseGuid, sManifestPath);
                    
                    ImportScormItemData(tItem, tItem.identifier, uidCourseGuid, BOThemeManifest.ManifestTags["item"]);
                    
                    if (tItem.metadata != null)//import metadata if specified
                    {
                        if (tItem.metadata.location != null)
                        {
                            // A failing external file here throws out of the recursion and out of
                            // SaveMetaData.
                            tItem.metadata = GetExternalMetaFileData(tItem.metadata, sManifestPath);
                        }

                        if (tItem.metadata.@record != null)
                        {
                            var result = ImportMetadata1p1(tItem.metadata, tItem.identifier, uidCourseGuid, BOThemeManifest.ManifestTags["item"]);
                        }
                        else if (tItem.metadata.lom != null)
                        {
                            var result = ImportMetadata1p2p1(tItem.metadata, tItem.identifier, uidCourseGuid, BOThemeManifest.ManifestTags["item"]);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Stores the SCORM 1.2 item fields as root-level metadata rows (parent Guid.Empty) tagged
        /// with the item identifier. A field whose id is not configured is skipped.
        /// </summary>
        private void ImportScormItemData(itemType imsScormItem, string sManifestIdentifier, Guid uidNewCourseGuid, Guid uidManifestItem)
        {
            if (imsScormItem.prerequisites != null)
            {
                Guid uidPrereqParent = Guid.Empty;
                Guid ihValue = BOThemeManifest.GetImsMetaDatumID("prerequisites");
                if (ihValue.Equals(Guid.Empty) == false)
                {
                    uidPrereqParent = BOThemeManifest.FillMetaDataStructure(Guid.Empty, uidNewCourseGuid,
                        ihValue
                        , 0, imsScormItem.prerequisites.Value, sManifestIdentifier, uidManifestItem);
                }

                // The item type is stored under the prerequisites row, or at root level when the
                // "prerequisites" id is missing and the parent stays Guid.Empty.
                if (imsScormItem.prerequisites.type != null)
                {
                    ihValue = BOThemeManifest.GetImsMetaDatumID("scormitemtype");
                    if (ihValue.Equals(Guid.Empty) == false)
                    {
                        BOThemeManifest.FillMetaDataStructure(uidPrereqParent, uidNewCourseGuid, ihValue
                            , 0, imsScormItem.prerequisites.type, sManifestIdentifier, uidManifestItem);
                    }
                }
            }

            if (imsScormItem.maxtimeallowed != null)
            {
                Guid uidMaxTimeAllowed = BOThemeManifest.GetImsMetaDatumID("maxtimeallowed");
                if (uidMaxTimeAllowed.Equals(Guid.Empty) == false)
                {
                    BOThemeManifest.FillMetaDataStructure(Guid.Empty, uidNewCourseGuid, uidMaxTimeAllowed
                        , 0, imsScormItem.maxtimeallowed, sManifestIdentifier, uidManifestItem);
                }
            }
            if (imsScormItem.timelimitaction != null)
            {
                Guid ihTimeLimAction = BOThemeManifest.GetImsMetaDatumID("timelimitaction");
                if (ihTimeLimAction.Equals(Guid.Empty) == false)
                {
                    BOThemeManifest.FillMetaDataStructure(Guid.Empty, uidNewCourseGuid,
                        ihTimeLimAction
                        , 0, imsScormItem.timelimitaction, sManifestIdentifier, uidManifestItem);
                }
            }
            if (imsScormItem.datafromlms != null)
            {
                Guid ihItemData = BOThemeManifest.GetImsMetaDatumID("datafromlms");
                if (ihItemData.Equals(Guid.Empty) == false)
                {
                    BOThemeManifest.FillMetaDataStructure(Guid.Empty, uidNewCourseGuid, ihItemData
                        , 0, imsScormItem.datafromlms, sManifestIdentifier, uidManifestItem);
                }
            }
            if (imsScormItem.masteryscore != null)
            {
                Guid ihMasteryScore = BOThemeManifest.GetImsMetaDatumID("masteryscore");
                if (ihMasteryScore.Equals(Guid.Empty) == false)
                {
                    int nMasteryValue;
                    // A mastery score that is not an integer is stored as 100. "80" becomes 80,
                    // while "80.5" or "" becomes 100.
                    if (!int.TryParse(imsScormItem.masteryscore, out nMasteryValue))
                        nMasteryValue = 100;

                    BOThemeManifest.FillMetaDataStructure(Guid.Empty, uidNewCourseGuid,
                        ihMasteryScore
                        , 0, nMasteryValue.ToString(), sManifestIdentifier, uidManifestItem);

                    // The same score is also written to the structure row, so metadata and
                    // structure agree.
                    BOThemeManifest.UpdateCourseStructure(uidNewCourseGuid, sManifestIdentifier, nMasteryValue);
                }
            }
        }

        /// <summary>
        /// Stores a lom-form metadata block with the same root-and-children layout as
        /// ImportMetadata1p1, but every id comes from GetImsMetaDatumID. The number 1031 is used as
        /// the row language for values without one and as the fallback for GetIMSLanguage.
        /// </summary>
        private OperationResult ImportMetadata1p2p1(metadataType imsMetadata, string sManifestIdentifier, Guid uidNewCourseGuid, Guid uidManifestItem)
        {
            // Stays Guid.Empty when the lom has no general section.
            var uidParentID = Guid.Empty;

            if (imsMetadata.lom != null)
            {
                //import general
                if (imsMetadata.lom.general != null)
                {
                    // general - root
                    Guid tmpLomId = BOThemeManifest.GetImsMetaDatumID("general");
                    if (!tmpLomId.Equals(Guid.Empty))
                    {
                        uidParentID = BOThemeManifest.FillMetaDataStructure(Guid.Empty, uidNewCourseGuid,
                            tmpLomId
                            , 1031, "general-root", sManifestIdentifier, uidManifestItem);
                    }
                    else
                    {
                        return new OperationResult().AddError("General LOM not found!");
                    }

                    //Catalog - CatalogEntry
                    if (imsMetadata.lom.general.catalogentry != null)
                    {
                        foreach (V1P2LomCatalogEntry tCatalog in imsMetadata.lom.general.catalogentry)
                        {
                            // A catalogentry without a catalog name is skipped here, whereas the
                            // record form fails the import.
                            if (tCatalog.catalog != null)
                            {
                                var tmpCatalogLomId = BOThemeManifest.GetImsMetaDatumID("catalog");
                                if (!tmpCatalogLomId.Equals(Guid.Empty))
                                {
                                    var catalogUid = BOThemeManifest.FillMetaDataStructure(uidParentID, uidNewCourseGuid
                                        , tmpCatalogLomId
                                        , 1031, tCatalog.catalog, sManifestIdentifier, uidManifestItem);

                                    foreach (V1P2LomLangstring catalogEntryLangstr in tCatalog.entry)
                                    {
                                        if (catalogEntryLangstr.Value != null)
                                        {
                                            tmpCatalogLomId = BOThemeManifest.GetImsMetaDatumID("catalogentry");

                                            var nLangID = BOThemeManifest.GetIMSLanguage(catalogEntryLangstr.lang, 1031);

                                            var newCatalogEntryId = BOThemeManifest.FillMetaDataStructure(catalogUid, uidNewCourseGuid,
                                                tmpCatalogLomId
                                                , nLangID, catalogEntryLangstr.Value, sManifestIdentifier, uidManifestItem);

                                            BOThemeManifest.CreateCatalogEntry(newCatalogEntryId, tCatalog.catalog,
                                                catalogEntryLangstr.Value);
                                        }
                                    }
                                }
                            }
                        }
                    }

                    // import identifier
                    if (imsMetadata.lom.general.identifier != null)
                    {
                        var tmpIdentifierId = BOThemeManifest.GetImsMetaDatumID("identifier");
                        if (!tmpIdentifierId.Equals(Guid.Empty))
                        {
                            BOThemeManifest.FillMetaDataStructure(uidParentID, uidNewCourseGuid, tmpIdentifierId
                                , 1031, imsMetadata.lom.general.identifier, sManifestIdentifier, uidManifestItem);
                        }
                    }

                    // title
                    if (imsMetadata.lom.general.title != null)
                    {
                        // One title row per non-null language string; the title id is looked up
                        // again on each pass.
                        foreach (V1P2LomLangstring title in imsMetadata.lom.general.title)
                        {
                            if (title.Value != null)
                            {
                                Guid tLomTitleId = BOThemeManifest.GetImsMetaDatumID("title");
                                if (!tLomTitleId.Equals(Guid.Empty))
                                {
                                    int nLangID = BOThemeManifest.GetIMSLanguage(title.lang, 1031);
                                    BOThemeManifest.FillMetaDataStructure(uidParentID, uidNewCourseGuid, tLomTitleId
                                        , nLangID, title.Value, sManifestIdentifier, uidManifestItem);

                                }
                            }
                        }
                    }

                    // description 
                    if (imsMetadata.lom.general.description != null)
                    {
                        Guid tLomDescId = BOThemeManifest.GetImsMetaDatumID("description");
                        if (!tLomDescId.Equals(Guid.Empty))
                        {
                            foreach (V1P2LomDescription description in imsMetadata.lom.general.description)
                            {
                                if (description.langstring != null)
                                {
                                    foreach (V1P2LomLangstring langstring in description.langstring)
                                    {
                                        if (langstring.Value != null)
                                        {
                                            int nLangID = BOThemeManifest.GetIMSLanguage(langstring.lang, 1031);
                                            //decription in SCORM content can contain LF without CR - save with 
                                            //CR and LF for proper functionality with other parts of system.
                                            string stmp = langstring.Value.Replace("\n", "\r\n");
                                            BOThemeManifest.FillMetaDataStructure(uidParentID, uidNewCourseGuid, tLomDescId
                                                , nLangID, stmp, sManifestIdentifier, uidManifestItem);
                                        }
                                    }
                                }
                            }
                        }
                    }

                    // keyword
                    if (imsMetadata.lom.general.keyword != null)
                    {
                        // Every language string of every keyword is stored trimmed under the
                        // general root.
                        Guid hKewordId = BOThemeManifest.GetImsMetaDatumID("keyword");
                        if (!hKewordId.Equals(Guid.Empty))
                        {
                            foreach (keywordType keyword in imsMetadata.lom.general.keyword)
                            {
                                if (keyword.langstring != null)
                                {
                                    foreach (V1P2LomLangstring langstring in keyword.langstring)
                                    {
                                        if (langstring.Value != null)
                                        {
                                            int nLangID = BOThemeManifest.GetIMSLanguage(langstring.lang, 1031);
                                            BOThemeManifest.FillMetaDataStructure(uidParentID, uidNewCourseGuid, hKewordId
                                                , nLangID, langstring.Value.Trim(), sManifestIdentifier, uidManifestItem);
                                        }
                                    }
                                }
                            }
                        }
                    }

                    // coverage
                    if (imsMetadata.lom.general.coverage != null)
                    {
                        foreach (var coverage in imsMetadata.lom.general.coverage)
                        {
                            if (coverage.langstring != null)
                            {
                                foreach (V1P2LomLangstring coverageLang in coverage.langstring)
                                {
                                    if (coverageLang.Value != null)
                                    {
                                        Guid tmpCoverageLomId = BOThemeManifest.GetImsMetaDatumID("coverage");
                                        if (!tmpCoverageLomId.Equals(Guid.Empty))
                                        {
                                            var nLangID = BOThemeManifest.GetIMSLanguage(coverageLang.lang, 1031);
                                            BOThemeManifest.FillMetaDataStructure(uidParentID, uidNewCourseGuid,
                                                tmpCoverageLomId
                                                , nLangID, coverageLang.Value, sManifestIdentifier, uidManifestItem);
                                        }
                                    }
                                }
                            }
                        }
                    }

                    if (imsMetadata.lom.general.language != null)
                    {
                        foreach (string language in imsMetadata.lom.general.language)
                        {
                            Guid tLomLangId = BOThemeManifest.GetImsMetaDatumID("language");
                            if (!tLomLangId.Equals(Guid.Empty))
                            {
                                BOThemeManifest.FillMetaDataStructure(uidParentID, uidNewCourseGuid, tLomLangId
                                    , 1031, language, sManifestIdentifier, uidManifestItem);
                            }
                        }
                    }

                    //structure
                    if(imsMetadata.lom.general.structure != null)
                    {
                        // The lom form has one structure element whose value holds one language
                        // string, so at most one row is written.
                        var structure = imsMetadata.lom.general.structure;
                        if (structure.value != null && structure.value.langstring != null)
                        {
                            Guid tmpStructureId = BOThemeManifest.GetImsMetaDatumID("structure");
                            if (!tmpStructureId.Equals(Guid.Empty))
                            {
                                var structLangstring = structure.value.langstring;
                                if (structLangstring.Value != null)
                                {
                                    var nLangID = BOThemeManifest.GetIMSLanguage(structLangstring.lang, 1031);
                                    BOThemeManifest.FillMetaDataStructure(uidParentID, uidNewCourseGuid,
                                        tmpStructureId
                                        , nLangID, structLangstring.Value, sManifestIdentifier, uidManifestItem);
                                }
                            }
                        }
                    }

                    if (imsMetadata.lom.general.aggregationlevel != null)
                    {
                        var aggregationlevel = imsMetadata.lom.general.aggregationlevel;
                        // Aggregation level is stored only when its value has text, and always
                        // with language 1031.
                        if (aggregationlevel.value != null && aggregationlevel.value.langstring != null && aggregationlevel.value.langstring.Value != null)
                        {
                            Guid tmpStructureId = BOThemeManifest.GetImsMetaDatumID("aggregationlevel");

                            if(!tmpStructureId.Equals(Guid.Empty))
                            {
                                BOThemeManifest.FillMetaDataStructure(uidParentID, uidNewCourseGuid, tmpStructureId,
                                    1031, aggregationlevel.value.langstring.Value, sManifestIdentifier, uidManifestItem);
                            }
                        }
                    }
                }

                // import educational
                if (imsMetadata.lom.educational != null)
                {
                    Guid tmpLomId = BOThemeManifest.GetImsMetaDatumID("educational");
                    if (tmpLomId.Equals(Guid.Empty))
                        return new OperationResult().AddError("Educational LOM not found!");
                    // The educational root is created before any field check, so an empty
                    // educational element still leaves a root row.
                    Guid parentId = BOThemeManifest.FillMetaDataStructure(Guid.Empty, uidNewCourseGuid, tmpLomId
                            , 1031, "educational-root", sManifestIdentifier, uidManifestItem);
                    
                    if (imsMetadata.lom.educational.intendedenduserrole != null)
                    {
                        Guid tmpRole = BOThemeManifest.GetImsMetaDatumID("intendedenduserrole");
                        if (!tmpRole.Equals(Guid.Empty))
                        {
                            // Roles without a value string are skipped; the others are stored with
                            // language 1031.
                            foreach (intendedenduserroleType role in imsMetadata.lom.educational.intendedenduserrole)
                            {
                                if (role.value != null && role.value.langstring!=null && role.value.langstring.Value != null)
                                {
                                    BOThemeManifest.FillMetaDataStructure(parentId, uidNewCourseGuid, tmpRole, 
                                        1031, role.value.langstring.Value, sManifestIdentifier, uidManifestItem);
                                }
                            }
                        }
                    }

                    if (imsMetadata.lom.educational.difficulty != null)
                    {
                        var difficulty = imsMetadata.lom.educational.difficulty;
                        if (difficulty.value != null && difficulty.value.langstring != null && difficulty.value.langstring.Value != null)
                        {
                            string value = difficulty.value.langstring.Value;
                            
                            Guid tmpDiffId = BOThemeManifest.GetImsMetaDatumID("difficulty");
                            if (!tmpDiffId.Equals(Guid.Empty))
                            {
                                BOThemeManifest.FillMetaDataStructure(parentId, uidNewCourseGuid, tmpDiffId,
                                    1031, value, sManifestIdentifier, uidManifestItem);
                            }
                        }
                    }
                    if (imsMetadata.lom.educational.learningresourcetype != null)
                    {
                        Guid tmpLearnResTypeId = BOThemeManifest.GetImsMetaDatumID("learningresourcetype");
                        if(!tmpLearnResTypeId.Equals(Guid.Empty))
                        {
                            foreach (V1P2LomLearningResourceType learningresourcetype in imsMetadata.lom.educational.learningresourcetype)
                            {
                                if(learningresourcetype.value != null && learningresourcetype.value.langstring != null && learningresourcetype.value.langstring.Value != null)
                                {
                                    string value = learningresourcetype.value.langstring.Value;
                                    
                                    BOThemeManifest.FillMetaDataStructure(parentId, uidNewCourseGuid, tmpLearnResTypeId,
                                        1031, value, sManifestIdentifier, uidManifestItem);
                                    
                                    // As in the record form, each stored learning resource type
                                    // also goes to ConditionallyUpdateThemeStructure for this
                                    // item.
                                    BOThemeManifest.ConditionallyUpdateThemeStructure(uidNewCourseGuid, sManifestIdentifier, value);
                                }
                            }
                        }
                    }

                    // typicallearningtime
                    if (imsMetadata.lom.educational.typicallearningtime != null)
                    {
                        // hParent stays Guid.Empty when the "typicallearningtime" id is missing,
                        // so the datetime and description rows below become root-level rows.
                        var hParent = Guid.Empty;
                        var v = imsMetadata.lom.educational.typicallearningtime;
                        Guid tmpTypLearnTimeId = BOThemeManifest.GetImsMetaDatumID("typicallearningtime");
                        if (!tmpTypLearnTimeId.Equals(Guid.Empty))
                        {
                            // Both the typicallearningtime row and its datetime child store the
                            // same GetDurationValue result.
                            hParent = BOThemeManifest.FillMetaDataStructure(parentId, uidNewCourseGuid, tmpTypLearnTimeId
                                , 1031, BOThemeManifest.GetDurationValue(v.datetime), sManifestIdentifier, uidManifestItem);
                        }
                        if(v.datetime != null)
                        {
                            tmpTypLearnTimeId = BOThemeManifest.GetImsMetaDatumID("datetime");
                            if(!tmpTypLearnTimeId.Equals(Guid.Empty))
                            {
                                BOThemeManifest.FillMetaDataStructure(hParent, uidNewCourseGuid, tmpTypLearnTimeId
                                    , 1031, BOThemeManifest.GetDurationValue(v.datetime), sManifestIdentifier, uidManifestItem);
                            }
                        }
                        if(v.description != null)
                        {
                            tmpTypLearnTimeId = BOThemeManifest.GetImsMetaDatumID("description");
                            if(!tmpTypLearnTimeId.Equals(Guid.Empty))
                            {
                                foreach (var dt in v.description)
                                {
                                    if (dt.Value != null)
                                    {
                                        var nLangID = BOThemeManifest.GetIMSLanguage(dt.lang, 1031);
                                        BOThemeManifest.FillMetaDataStructure(hParent, uidNewCourseGuid,
                                            tmpTypLearnTimeId
                                            , nLangID, dt.Value, sManifestIdentifier, uidManifestItem);
                                    }
                                }
                            }
                        }
                    }
                }

                // import lifecycle
                if (imsMetadata.lom.lifecycle != null)
                {
                    // Lifecycle is stored only after general and educational; a missing id fails
                    // here with those sections already written.
                    Guid tmpLomId = BOThemeManifest.GetImsMetaDatumID("lifecycle");
                    if (tmpLomId.Equals(Guid.Empty))
                    {
                        return new OperationResult().AddError("Lifecycle LOM not found!");
                    }

                    var parentId = BOThemeManifest.FillMetaDataStructure(Guid.Empty, uidNewCourseGuid, tmpLomId
                        , 1031, "lifecycle-root", sManifestIdentifier, uidManifestItem);

                    // version
                    if ( imsMetadata.lom.lifecycle.version != null)
                    {
                        foreach (V1P2LomLangstring version in imsMetadata.lom.lifecycle.version)
                        {
                            if (version.Value != null)
                            {
                                var tmpVersionId = BOThemeManifest.GetImsMetaDatumID("version");
                                if (!tmpVersionId.Equals(Guid.Empty))
                                {
                                    var nLangID = BOThemeManifest.GetIMSLanguage(version.lang, 1031);
                                    BOThemeManifest.FillMetaDataStructure(parentId, uidNewCourseGuid,
                                        tmpVersionId
                                        , nLangID, version.Value, sManifestIdentifier, uidManifestItem);
                                }
                            }
                        }
                        
                    }

                    // status
                    if (imsMetadata.lom.lifecycle.status != null)
                    {
                        var status = imsMetadata.lom.lifecycle.status;
                        Guid tmpStatus = BOThemeManifest.GetImsMetaDatumID("status");
                        if (!tmpStatus.Equals(Guid.Empty) && 
                            status.value != null && status.value.langstring != null && status.value.langstring.Value != null)
                        {   
                                int nLangID = BOThemeManifest.GetIMSLanguage(status.value.langstring.lang, 1031);
                                BOThemeManifest.FillMetaDataStructure(parentId, uidNewCourseGuid, tmpStatus
                                    , nLangID, status.value.langstring.Value, sManifestIdentifier, uidManifestItem);
                            
                        }
                    }

                    // contribute
                    if (imsMetadata.lom.lifecycle.contribute != null)
                    {
                        foreach (var contribute in imsMetadata.lom.lifecycle.contribute)
                        {
                            Guid uidContribute = BOThemeManifest.GetImsMetaDatumID("contribute");
                            // A contribute without a role is skipped entirely, including its
                            // centities and date.
                            if (!uidContribute.Equals(Guid.Empty) && contribute.role != null)
                            {

                                var contributeLomId = BOThemeManifest.FillMetaDataStructure(parentId, uidNewCourseGuid,
                                    uidContribute
                                    , 1031, "", sManifestIdentifier, uidManifestItem);

                                V1P2LomRole role = contribute.role;
                                uidContribute = BOThemeManifest.GetImsMetaDatumID("role");
                                if (!uidContribute.Equals(Guid.Empty))
                                {
                                    var nLangID = BOThemeManifest.GetIMSLanguage(role.value.langstring.lang, 1031);
                                    if(role.value.langstring.Value != null)
                                    {
                                        BOThemeManifest.FillMetaDataStructure(contributeLomId, uidNewCourseGuid, uidContribute,
                                            nLangID, role.value.langstring.Value, sManifestIdentifier, uidManifestItem);
                                    }
                                }

                                // The centity group row is written even when none of its centities
                                // has a vcard.
                                uidContribute = BOThemeManifest.GetImsMetaDatumID("centity");
                                if (!uidContribute.Equals(Guid.Empty) && contribute.centity != null)
                                {
                                    var centityParentId = BOThemeManifest.FillMetaDataStructure(contributeLomId, uidNewCourseGuid,
                                        uidContribute
                                        , 1031, "", sManifestIdentifier, uidManifestItem);
                                    foreach (var centity in contribute.centity)
                                    {
                                        uidContribute = BOThemeManifest.GetImsMetaDatumID("vcard");
                                        if (!uidContribute.Equals(Guid.Empty) && centity.vcard != null)
                                        {
                                            BOThemeManifest.FillMetaDataStructure(centityParentId, uidNewCourseGuid, uidContribute,
                                                1031, centity.vcard, sManifestIdentifier, uidManifestItem);
                                        }
                                    }
                                }

                                uidContribute = BOThemeManifest.GetImsMetaDatumID("date");
                                if (!uidContribute.Equals(Guid.Empty) && contribute.date != null)
                                {
                                    var dateLomId = BOThemeManifest.FillMetaDataStructure(contributeLomId, uidNewCourseGuid,
                                        uidContribute
                                        , 1031, "", sManifestIdentifier, uidManifestItem);
                                    uidContribute = BOThemeManifest.GetImsMetaDatumID("datetime");
                                    // Here datetime is text, so it is stored as written in the
                                    // manifest, with no culture formatting.
                                    if (!uidContribute.Equals(Guid.Empty) && contribute.date.datetime != null)
                                    {
                                        BOThemeManifest.FillMetaDataStructure(dateLomId, uidNewCourseGuid, uidContribute,
                                            1031, contribute.date.datetime, sManifestIdentifier, uidManifestItem);
                                    }
                                    uidContribute = BOThemeManifest.GetImsMetaDatumID("description");
                                    if (!uidContribute.Equals(Guid.Empty) && contribute.date.description != null)
                                    {
                                        foreach (var description in contribute.date.description)
                                        {
                                            var nLangID = BOThemeManifest.GetIMSLanguage(description.lang, 1031);
                                            if(description.Value != null)
                                            {
                                                BOThemeManifest.FillMetaDataStructure(dateLomId, uidNewCourseGuid,
                                                    uidContribute
                                                    , nLangID, description.Value, sManifestIdentifier, uidManifestItem);
                                            }
                                        }
                                    }
                                }

                            }
                        }
                    }

                }

                // import metametadata
                if(imsMetadata.lom.metametadata!=null)
                {
                    // Metametadata gets its own root row; identifier, contribute, scheme and
                    // language rows hang beneath it.
                    Guid tmpLomId = BOThemeManifest.GetImsMetaDatumID("metametadata");
                    if (tmpLomId.Equals(Guid.Empty))
                    {
                        return new OperationResult().AddError("Metametadata LOM not found!");
                    }
                    
                    var parentId = BOThemeManifest.FillMetaDataStructure(Guid.Empty, uidNewCourseGuid, tmpLomId
                        , 1031, "metametadata-root", sManifestIdentifier, uidManifestItem);

                    // identifier
                    if (imsMetadata.lom.metametadata.identifier != null)
                    {
                        Guid tmpMetaMetaId = BOThemeManifest.GetImsMetaDatumID("identifier");
                        if (!tmpMetaMetaId.Equals(Guid.Empty))
                        {
                            BOThemeManifest.FillMetaDataStructure(parentId, uidNewCourseGuid, tmpMetaMetaId,
                                1031, imsMetadata.lom.metametadata.identifier, sManifestIdentifier, uidManifestItem);
                        }
                    }

                    // catalogentry

                    if (imsMetadata.lom.metametadata.catalogentry != null)
                    {
                        foreach (var catalogentry in imsMetadata.lom.metametadata.catalogentry)
                        {
                            var tmpCatalogIDInMetaMeta = BOThemeManifest.GetImsMetaDatumID("catalog");
                            if (!tmpCatalogIDInMetaMeta.Equals(Guid.Empty))
                            {
                                var catalogId = BOThemeManifest.FillMetaDataStructure(uidParentID, uidNewCourseGuid,
                                    tmpCatalogIDInMetaMeta
                                    , 1031, catalogentry.catalog, sManifestIdentifier, uidManifestItem);

                                // Null entry values are skipped; the others are stored with their
                                // resolved language and registered through CreateCatalogEntry.
                                foreach (V1P2LomLangstring entry in catalogentry.entry)
                                {
                                    if (entry.Value != null)
                                    {
                                        tmpCatalogIDInMetaMeta = BOThemeManifest.GetImsMetaDatumID("catalogentry");
                                        Guid tmpEntryInMetaMeta = tmpCatalogIDInMetaMeta;

                                        var nLangID = BOThemeManifest.GetIMSLanguage(entry.lang, 1031);

                                        BOThemeManifest.CreateCatalogEntry(
                                            BOThemeManifest.FillMetaDataStructure(catalogId, uidNewCourseGuid,
                                                tmpEntryInMetaMeta, nLangID,
                                                entry.Value, sManifestIdentifier, uidManifestItem), catalogentry.catalog,
                                            entry.Value);
                                    }
                                }
                            }
                        }
                    }

                    if (imsMetadata.lom.metametadata.contribute != null)
                    {
                        foreach (var contribute in imsMetadata.lom.metametadata.contribute)
                        {
                            Guid tmpUIDInMMM = BOThemeManifest.GetImsMetaDatumID("contribute");
                            if (!tmpUIDInMMM.Equals(Guid.Empty))
                            {
                                var contributeUid = BOThemeManifest.FillMetaDataStructure(parentId, uidNewCourseGuid,
                                    tmpUIDInMMM
                                    , 1031, "", sManifestIdentifier, uidManifestItem);

                                // Metametadata contributes are kept without a role; the role row
                                // is added only when its value string is present.
                                if (contribute.role != null)
                                {
                                    var role = contribute.role;
                                    if (role.value != null && contribute.role.value.langstring != null && role.value.langstring.Value != null)
                                    {
                                        tmpUIDInMMM = BOThemeManifest.GetImsMetaDatumID("role");
                                        if (!tmpUIDInMMM.Equals(Guid.Empty))
                                        {
                                            var nLangID = BOThemeManifest.GetIMSLanguage(role.value.langstring.lang, 1031);
                                            
                                            BOThemeManifest.FillMetaDataStructure(contributeUid, uidNewCourseGuid, tmpUIDInMMM,
                                                nLangID, role.value.langstring.Value, sManifestIdentifier, uidManifestItem);
                                        }
                                    }
                                }

                                if (contribute.centity != null)
                                {
                                    tmpUIDInMMM = BOThemeManifest.GetImsMetaDatumID("centity");
                                    if (!tmpUIDInMMM.Equals(Guid.Empty))
                                    {
                                        Guid centityParentId = BOThemeManifest.FillMetaDataStructure(contributeUid,
                                            uidNewCourseGuid, tmpUIDInMMM
                                            , 1031, "", sManifestIdentifier, uidManifestItem);

                                        foreach (var centityType in contribute.centity)
                                        {
                                            if (centityType.vcard != null)
                                            {
                                                tmpUIDInMMM = BOThemeManifest.GetImsMetaDatumID("vcard");
                                                if (!tmpUIDInMMM.Equals(Guid.Empty))
                                                {
                                                    BOThemeManifest.FillMetaDataStructure(centityParentId,
                                                        uidNewCourseGuid, tmpUIDInMMM
                                                        , 1031, centityType.vcard, sManifestIdentifier, uidManifestItem);
                                                }
                                            }
                                        }
                                    }
                                }

                                if (contribute.date != null)
                                {
                                    tmpUIDInMMM = BOThemeManifest.GetImsMetaDatumID("date");
                                    if (!tmpUIDInMMM.Equals(Guid.Empty))
                                    {
                                        var dateParentId = BOThemeManifest.FillMetaDataStructure(contributeUid,
                                            uidNewCourseGuid, tmpUIDInMMM
                                            , 1031, "", sManifestIdentifier, uidManifestItem);

                                        // The datetime check also wraps the description block, so
                                        // date descriptions are stored only when a datetime is
                                        // present.
                                        if (contribute.date.datetime != null)
                                        {
                                            tmpUIDInMMM = BOThemeManifest.GetImsMetaDatumID("datetime");
                                            if (!tmpUIDInMMM.Equals(Guid.Empty))
                                            {
                                                BOThemeManifest.FillMetaDataStructure(dateParentId, uidNewCourseGuid,
                                                    tmpUIDInMMM
                                                    , 1031, contribute.date.datetime, sManifestIdentifier, uidManifestItem);
                                            }

                                            if (contribute.date.description != null)
                                            {
                                                tmpUIDInMMM = BOThemeManifest.GetImsMetaDatumID("description");

                                                if (!tmpUIDInMMM.Equals(Guid.Empty))
                                                {

                                                    foreach (var description in contribute.date.description)
                                                    {
                                                        if (description.Value != null)
                                                        {
                                                            var nLangID =
                                                                BOThemeManifest.GetIMSLanguage(description.lang, 1031);
                                                            BOThemeManifest.FillMetaDataStructure(dateParentId,
                                                                uidNewCourseGuid, tmpUIDInMMM
                                                                , nLangID, description.Value, sManifestIdentifier,
                                                                uidManifestItem);
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }


                    // metadatascheme
                    if (imsMetadata.lom.metametadata.metadatascheme != null)
                    {
                        var tmpContributeId = BOThemeManifest.GetImsMetaDatumID("metadatascheme");
                        if (!tmpContributeId.Equals(Guid.Empty))
                        {
                            // Each scheme string becomes its own row under the metametadata root.
                            foreach (var schema in imsMetadata.lom.metametadata.metadatascheme)
                            {
                                BOThemeManifest.FillMetaDataStructure(parentId, uidNewCourseGuid,
                                    tmpContributeId
                                    , 1031, schema, sManifestIdentifier, uidManifestItem);
                            }
                        }
                    }
                    // language
                    if (imsMetadata.lom.metametadata.language != null)
                    {
                        var tmpLanguageId = BOThemeManifest.GetImsMetaDatumID("language");
                        if (!tmpLanguageId.Equals(Guid.Empty))
                        {
                            BOThemeManifest.FillMetaDataStructure(parentId, uidNewCourseGuid, tmpLanguageId,
                                1031, imsMetadata.lom.metametadata.language, sManifestIdentifier, uidManifestItem);
                        }
                    }
                }

                // import lom - RIGHTS
                if (imsMetadata.lom.rights != null)
                {
                    // Rights is the last lom section; its root marker row is written before any
                    // description is checked.
                    Guid parentform = BOThemeManifest.GetImsMetaDatumID("rights");
                    if (!parentform.Equals(Guid.Empty))
                    {
                        //'*** Render the root rights element;
                        parentform = BOThemeManifest.FillMetaDataStructure(Guid.Empty, uidNewCourseGuid,
                            parentform
                            , 1031, "rights-root", sManifestIdentifier, uidManifestItem);
                    }
                    else
                    {
                        return new OperationResult().AddError("Rights LOM not found!");
                    }
                    //'*** Render the access conditions sub element
                    if (imsMetadata.lom.rights.description != null)
                    {
                        Guid rightsaccesssub = BOThemeManifest.GetImsMetaDatumID("description");
                        if (!rightsaccesssub.Equals(Guid.Empty))
                        {
                            // The lom form holds rights descriptions as a direct language-string
                            // array, one row per non-null value.
                            foreach (V1P2LomLangstring description in imsMetadata.lom.rights.description)
                            {
                                if (description.Value != null)
                                {
                                    int nLangID =
                                        BOThemeManifest.GetIMSLanguage(description.lang, 1031);
                                    BOThemeManifest.FillMetaDataStructure(parentform, uidNewCourseGuid,
                                        rightsaccesssub
                                        , nLangID, description.Value, sManifestIdentifier, uidManifestItem);
                                }
                            }
                        }
                    }
                }
            }
            return new OperationResult().Success();
        }

        /// <summary>
        /// Stores the resource's scormtype as a root-level row tagged with the resource identifier;
        /// nothing is written when the attribute or its id is missing.
        /// </summary>
        private void ImportScormResourceData(resourceType imsResource, string sManifestIdentifier, Guid uidNewCourseGuid, Guid uidManifestItem)
        {
            if (imsResource.scormtype != null)
            {
                var tmpScormType = BOThemeManifest.GetImsMetaDatumID("scormresourcetype");
                if (!tmpScormType.Equals(Guid.Empty))
                {
                    BOThemeManifest.FillMetaDataStructure(Guid.Empty, uidNewCourseGuid, tmpScormType
                        , 0, imsResource.scormtype, sManifestIdentifier, uidManifestItem);
                }
            }
        }
        
        /// <summary>
        /// Loads metadata from the file named by location into the given object and returns that
        /// same object. A missing file returns it unchanged; any load error is rethrown wrapped
        /// with the location and message.
        /// </summary>
        private metadataType GetExternalMetaFileData(metadataType metadata, string sManifestPath)
        {
            // Path rule as in Parse: "imsmanifest.xml" is cut from the manifest path and the
            // location's slashes become backslashes.
            var metaLocation = sManifestPath.Replace("imsmanifest.xml", "") + metadata.location.Replace("/", "\\");
            if (File.Exists(metaLocation))
            {
                try
                {
                    // The importer returns either a record or a lom object; its runtime type
                    // decides which property of the metadata block is replaced.
                    var metadataNode = new ImsImport_v1p1().ImportMetadata(metaLocation);

                    // These empty instances exist only to get the two types for the comparison
                    // below.
                    recordType v1P1Record = new recordType();
                    lomType v1P2Lom = new lomType();

                    // An exact type match is needed. A node of any other type is ignored, leaving
                    // the block's record and lom as they were.
                    if (metadataNode.GetType() == v1P1Record.GetType())
                    {
                        metadata.@record = (recordType)metadataNode;
                    }
                    else if (metadataNode.GetType() == v1P2Lom.GetType())
                    {
                        metadata.lom = (lomType)metadataNode;
                    }
                }
                catch (Exception e)
                {
                    // The inner exception is kept, and the message names the location so callers
                    // such as Parse can report which file failed.
                    throw new Exception($"problems with external metadata file '{metadata.location}':\r\n{e.Message}", e);
                }
            }

            return metadata;
        }

        #endregion
    }
    
}
