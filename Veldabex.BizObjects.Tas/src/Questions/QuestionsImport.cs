/*
 * Imports a question sync package, an XML file that may be zipped, into a mandator's stored
 * question catalogue. ImportFromFile parses the package into in-memory state: sync instructions
 * per category and question, the category, question and flat-category data, and one imported
 * question-tree structure. It returns a PackageInfo summary, or null with _errorMsg set.
 * ApplyImportedToDatalayer must then run on the same instance: it walks the imported structure,
 * merges each category and question into a working copy of the existing tree according to its
 * transfer type, saves the touched branches and the special categories, deletes replaced data, and
 * finally rebuilds affected tests. SyncQuestionsByTimeStamp may be called between the two calls to
 * turn question replacements into timestamp comparisons.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Net.Mime;
using System.Xml;

using WELRODOR.Utils;

using Veldabex.BizObjects.Tas.Categories;
using Veldabex.BizObjects.Tas.DataLayers;
using Veldabex.BizObjects.Tas.Tests;
using Veldabex.Core.Enums;
using Veldabex.Export;
using Veldabex.Web.Model.AdminTool;

using log4net;

namespace Veldabex.BizObjects.Tas.Questions
{
  /// <summary>
  /// Import of a Question Sync Package File
  /// </summary>
  [Serializable]
  public class QuestionsImport : QuestionsImportExportBase
  {
    private static readonly ILog log = LogManager.GetLogger(typeof(QuestionsImport));

    /// <summary>
    /// Overwritten by the constructor. It is used to read seminar names for PackageInfo and as the
    /// base language of names built by CreateNameWithImportPrefix.
    /// </summary>
    protected int _languageId = 1031;

    /// <summary>
    /// Text put before "_" in the names of copies that would otherwise clash with existing data;
    /// see CreateNameWithImportPrefix.
    /// </summary>
    protected string _importPrefix = "*";
    public string ImportPrefix
    {
      get { return _importPrefix; }
      set { _importPrefix = value; }
    }

    /// <summary>
    /// Transfer instructions from the Tasks section, one IdPair per package id. ApplyCategory looks
    /// them up by id to decide whether and how each category or question is applied. Both lists
    /// accumulate over every package in one file.
    /// </summary>
    protected List<IdPair> _taskSyncCategories = new List<IdPair>();
    protected List<IdPair> _taskSyncQuestions  = new List<IdPair>();

    /// <summary>
    /// Package data keyed by the id found in the file. ApplyCategory changes the Id of stored
    /// entries in place, so a key can differ from its entry's Id afterwards; the exclusion fix-up
    /// in ApplyCategory relies on that difference.
    /// </summary>
    protected Dictionary<Guid, QuestionCategory> _dataCategories       = new Dictionary<Guid, QuestionCategory>();
    protected Dictionary<Guid, Question>         _dataQuestions        = new Dictionary<Guid, Question>();
    protected Dictionary<Guid, QuestionCategory> _dataFlatCategories   = new Dictionary<Guid, QuestionCategory>();

    /// <summary>
    /// Imported structure from the Structure section; only one is allowed per file. Its nodes get
    /// their Id and creation id rewritten during ApplyCategory.
    /// </summary>
    protected QuestionCategory _questionTree        = null;
    /// <summary>
    /// Both trees are loaded from the same stored question tree. The original serves as the
    /// unchanged reference for looking up what existed; the new one is edited in memory and saved
    /// later.
    /// </summary>
    protected QuestionCategory _qcOrigQuestionTree  = null;
    protected QuestionCategory _qcNewQuestionTree   = null;

    /// <summary>
    /// Special categories loaded in ApplyImportedToDatalayer. StoreQuestion, StoreSubjectGroup and
    /// StoreFlatCategories edit them in memory, and each is then saved as a whole.
    /// </summary>
    protected QuestionCategory _qcExistingDeletedQuestions   = null;
    protected QuestionCategory _qcExistingTopicGroups        = null;
    protected QuestionCategory _qcExistingFlatCategories     = null;

    /// <summary>
    /// Work lists of one apply run, created at its start. They hold categories cut out of the new
    /// tree (to delete physically), question ids to delete permanently, ids of saved questions, and
    /// a map from old category id to question ids that must be copied because they would otherwise
    /// end up in two categories.
    /// </summary>
    protected Dictionary<Guid, QuestionCategory> _removedChildren = null;
    protected List<Guid>                         _removedQuestions = null;
    protected List<Guid>                         _savedQuestions = null;
    protected Dictionary<Guid, List<Guid>>       _doubleReferencedQuestions = null;

    /// <summary>
    /// Progress counter and divisor for OnProgress percentages; SaveQuestionCategoryWithProgress
    /// resets both for its own phase.
    /// </summary>
    private int _maxProgressCount = 0;
    private int _progressCount = 0;

    /// <summary>
    /// Only when this is false does a replaced or timestamp-synced question take the Locked value
    /// of the existing question; when it is true, the imported value is kept.
    /// </summary>
    private bool _overrideQuestionLock;

    /// <param name="overrideQuestionLock">true: the locked status of imported questions is overridden by that of the existing ones in the DB</param>
    public QuestionsImport(Guid mandatorId, int userId, string userName, int languageId, string importPrefix, bool overrideQuestionLock) : base(mandatorId, userId, userName)
    {
      _languageId = languageId;
      _importPrefix = importPrefix;
      _overrideQuestionLock = overrideQuestionLock;
    }

    /// <summary>
    /// Read Content from file.
    /// </summary>
    public PackageInfo ImportFromFile(string fileName)
    {
      // A missing file yields an empty PackageInfo whose counts stay -1, whereas read failures in
      // the Guid overload yield null.
      if (!File.Exists(fileName))
        return new PackageInfo();

      Guid fileId = Guid.Empty;

      try
      {
        ContentType contentType = Exporter.DetermineContentType(fileName);

        // The whole file is read into memory and stored as a file of class QuestionImported before
        // parsing, so parsing works on the stored copy.
        FileStream fs = File.OpenRead(fileName);

        byte[] fileData = new byte[fs.Length];
        fs.Read(fileData, 0, (int)(fs.Length));

        fileId = BOFiles.UploadNewFile(_mandatorId, fileName, fileName, "QuestionImported File", contentType.ToString(), BOFiles.FileClasses.QuestionImported, fileData, null, _userId);

        fs.Close();
      }
      catch (Exception ex)
      {
        // Errors here are only logged; fileId then stays Guid.Empty and the Guid overload below is
        // called with it.
        log.Warn(ex);
      }

      return this.ImportFromFile(fileId);
    }

    /// <summary>
    /// Read Content from a stored file.
    /// </summary>
    public PackageInfo ImportFromFile(Guid fileId)
    {
      // Whitespace and comments are skipped so the reader lands directly on elements, which the
      // name checks in the loops below expect.
      XmlReaderSettings settings = new XmlReaderSettings();
      settings.ConformanceLevel = ConformanceLevel.Auto;
      settings.IgnoreWhitespace = true;
      settings.IgnoreComments = true;

      XmlTextReader textReader = null;
      XmlReader reader = null;
      string fileVersionText = string.Empty;
      int fileVersion = 0;

      // All parse state is reset so that a second import on the same instance does not mix
      // packages; the apply-phase lists are left as they are.
      _taskSyncCategories = new List<IdPair>();
      _taskSyncQuestions  = new List<IdPair>();
      _dataCategories     = new Dictionary<Guid, QuestionCategory>();
      _dataQuestions      = new Dictionary<Guid, Question>();
      _dataFlatCategories = new Dictionary<Guid, QuestionCategory>();
      _questionTree       = null;

      PackageInfo info = new PackageInfo();

      try
      {
        DataRow drFile = BOFiles.SelectFile(fileId);
        ContentType contentType = new ContentType(drFile["mimeType"].ToString());
        MemoryStream ms = new MemoryStream((byte[])drFile["filedata"]);

        // Zipped uploads are decompressed first; any other content type is parsed as plain XML.
        if (contentType.Equals(Exporter.GetZipContentType))
          textReader = new XmlTextReader(Compression.UnZipFile(ms));
        else
          textReader = new XmlTextReader(ms);

        // DTDs are rejected and no external resources are resolved while the package is read.
        textReader.DtdProcessing = DtdProcessing.Prohibit;
        textReader.XmlResolver = null;

        reader = XmlReader.Create(textReader, settings);
        // Moves to the first node and skips an XML declaration, so the root check sees the
        // Veldabex element.
        reader.Read();
        if (reader.NodeType == XmlNodeType.XmlDeclaration)
          reader.Read();

        if (!ReadStartElement(reader, XMLELEM_VELDABEX_NAME, true, false))
        {
          _errorMsg = "Content not found! Missing root element:Veldabex";
          return null;
        }

        fileVersionText = reader.GetAttribute(XMLATTR_VELDABEX_FILEVERSION_NAME);
        // Only versions 1 and 2 are accepted: "2" passes, while "3" is rejected with a message. A
        // missing or non-numeric attribute makes int.Parse throw, which ends in the catch below
        // with null.
        fileVersion = int.Parse(fileVersionText, SerializeOptions.s_SerializeCulture);
        if (fileVersion < 1 || fileVersion > 2)
        {
          _errorMsg = "File version " + fileVersionText + " not supported (expected version up to " + 2.ToString() + ")!";
          return null;
        }

        reader.Read();
        // Expected nesting: Veldabex holds Synchronisation elements, each holding Package
        // elements, each holding Tasks, Data and Structure sections in any order. Any unexpected
        // element stops the import with an error message and null.
        while (!ReadEndElement(reader, XMLELEM_VELDABEX_NAME))
        {
          if (!ReadStartElement(reader, XMLELEM_SYNC_NAME, true, true))
          {
            _errorMsg = "File does not contain data for synchronisation! Missing element:Synchronisation";
            return null;
          }

          while (!ReadEndElement(reader, XMLELEM_SYNC_NAME))
          {
            if (!ReadStartElement(reader, XMLELEM_PACKAGE_NAME, true, false))
            {
              _errorMsg = "File does not contain synchronisation packages! Missing element:Package";
              return null;
            }

            Guid packageId;
            ReadAttributeAsGuid(reader, "id", out packageId);
            // These attributes are overwritten for each package, so with several packages the
            // summary shows the last one.
            info.CreationDate = reader.GetAttribute(XMLATTR_PACKAGE_CREATIONDATE_NAME);
            info.UserName = reader.GetAttribute(XMLATTR_PACKAGE_USER_NAME);
            info.PackageName = reader.GetAttribute(XMLATTR_PACKAGE_NAME_NAME);

            // Seminar names are collected per package by ReadDataCategories.
            string seminars = string.Empty;
            reader.Read();
            while (!ReadEndElement(reader, XMLELEM_PACKAGE_NAME))
            {
              if (ReadStartElement(reader, XMLELEM_TASKS_NAME, true, true))
              {
                while (!ReadEndElement(reader, XMLELEM_TASKS_NAME))
                {
                  if (ReadStartElement(reader, XMLELEM_TASK_QUESTIONCATEGORY_NAME, false, false))
                  {
                    if (!ReadTaskSyncCategory(reader))
                      return null;
                  }
                  else if (ReadStartElement(reader, XMLELEM_TASK_QUESTION_NAME, false, false))
                  {
                    if (!ReadTaskSyncQuestion(reader))
                      return null;
                  }
                  else
                  {
                    _errorMsg = "Unknown element: " + reader.Name + " (expected TaskSyncTasQuestionCategory or TaskSyncTasQuestion)!";
                    return null;
                  }
                }
              }
              else if (ReadStartElement(reader, XMLELEM_DATA_NAME, true, true))
              {
                while (!ReadEndElement(reader, XMLELEM_DATA_NAME))
                {
                  if (ReadStartElement(reader, XMLELEM_QUESTIONCATEGORIES_NAME, true, true))
                  {
                    if (!ReadDataCategories(reader, ref seminars))
                      return null;
                  }
                  else if (ReadStartElement(reader, XMLELEM_QUESTIONS_NAME, true, true))
                  {
                    if (!ReadDataQuestions(reader))
                      return null;
                  }
                  else if (ReadStartElement(reader, XMLELEM_FLATCATEGORIES_NAME, true, true))
                  {
                    if (!ReadDataFlatCategories(reader))
                      return null;
                  }
                  else
                  {
                    _errorMsg = "Unknown element: " + reader.Name + " (expected TasQuestionCategories or TasQuestions)!";
                    return null;
                  }
                }
              }
              else if (ReadStartElement(reader, XMLELEM_STRUCTURE_NAME, true, true))
              {
                while (!ReadEndElement(reader, XMLELEM_STRUCTURE_NAME))
                {
                  if (!ReadStructure(reader))
                    return null;
                }
              }
              else
              {
                _errorMsg = "Unknown element: " + reader.Name + " (expected Tasks,Data or Structure)!";
                return null;
              }
            }

            // The counts come from the accumulated task lists, so they cover all packages read so
            // far, not only this one; for example, two packages with 3 and 4 questions report 7.
            info.NrQuestionCategories = _taskSyncCategories.Count;
            info.NrQuestions = _taskSyncQuestions.Count;
            info.Seminars = seminars;
          }
        }

        return info;
      }
      catch (Exception ex)
      {
        // Any exception while reading, including ones from the task readers, which do not catch,
        // is logged and turned into null; _errorMsg is not set on this path.
        log.Error("Failed to read from file!", ex);
        return null;
      }
      finally
      {
        // Both readers are closed on every exit path, including the early returns above.
        if (reader != null)
        {
          if (reader.ReadState != ReadState.Closed)
            reader.Close();
          reader = null;
        }
        if (textReader != null)
        {
          if (textReader.ReadState != ReadState.Closed)
            textReader.Close();
          textReader = null;
        }
      }
    }

    public bool ApplyImportedToDatalayer(DataLayerDb dataLayer, LongTermOperationFeedbackDelegate OnProgress)
    {
      // Same as the three-argument overload, without a progress writer.
      return ApplyImportedToDatalayer(dataLayer, OnProgress, null);
    }

    private void WriteProgress(TextWriter progressLogger, string text)
    {
      // Each line gets a timestamp prefix, is flushed at once and is echoed to the console;
      // without a writer nothing is written at all.
      if (progressLogger != null)
      {
        DateTime t = DateTime.Now;
        t = t.ToLocalTime();
        text = t.ToString() + " " + text;
        progressLogger.WriteLine(text);
        progressLogger.Flush();
        Console.WriteLine(text);
      }
    }

    /// <param name="progressLogger">if not null: fill this TextWriter with appending status informations for TAS Card Service</param>
    public bool ApplyImportedToDatalayer(DataLayerDb dataLayer, LongTermOperationFeedbackDelegate OnProgress, TextWriter progressLogger)
    {
      int nAffectedQuestionCategories = 0;

      WriteProgress(progressLogger, "Loading original question-tree in memory...");

      // The question tree is loaded twice so that one copy stays unchanged for lookups while the
      // other receives the merged result.
      _qcOrigQuestionTree       = dataLayer.GetSpecialQuestionCategory(_mandatorId, QuestionCategory.QuestionCategorySpecialPurpose.QuestionTree, OnProgress, _userId);
      _qcNewQuestionTree        = dataLayer.GetSpecialQuestionCategory(_mandatorId, QuestionCategory.QuestionCategorySpecialPurpose.QuestionTree, OnProgress, _userId);
      _qcExistingDeletedQuestions = dataLayer.GetSpecialQuestionCategory(_mandatorId, QuestionCategory.QuestionCategorySpecialPurpose.DeletedQuestions, _userId);
      _qcExistingTopicGroups    = dataLayer.GetSpecialQuestionCategory(_mandatorId, QuestionCategory.QuestionCategorySpecialPurpose.TopicGroups, _userId);
      _qcExistingFlatCategories = dataLayer.GetSpecialQuestionCategory(_mandatorId, QuestionCategory.QuestionCategorySpecialPurpose.FlatQuestionCategory, _userId);

      _removedChildren          = new Dictionary<Guid, QuestionCategory>();
      _removedQuestions         = new List<Guid>();
      _savedQuestions           = new List<Guid>();
      _doubleReferencedQuestions = new Dictionary<Guid, List<Guid>>();

      // If any special category cannot be loaded, the whole synchronisation is skipped and only
      // the test check below runs.
      if (_qcOrigQuestionTree != null && _qcNewQuestionTree != null && _qcExistingDeletedQuestions != null && _qcExistingTopicGroups != null && _qcExistingFlatCategories != null)
      {

        WriteProgress(progressLogger, string.Format("Synchronizing question-tree, {0} categories and {1} questions ...", _dataCategories.Count, _dataQuestions.Count));

        // Units counted in the synchronisation phase: one per package category plus one per
        // package question. ApplyCategory adds one for each it applies, so 3 applied out of 12
        // reports 25 percent.
        _maxProgressCount = _dataCategories.Count + _dataQuestions.Count;
        if (OnProgress != null && _maxProgressCount > 0)
          OnProgress(this, false, (100 * _progressCount) / _maxProgressCount, ":AdminQuestionsImport.SynchronizeQuestionTree", null);

        // Merges the imported structure top down into the new tree and fills the work lists as it
        // goes; nothing from the trees is saved yet.
        nAffectedQuestionCategories += ApplyCategory(dataLayer, _questionTree, OnProgress, progressLogger);
        ReduceServerLoad();

        int nCountRc = _removedChildren.Values.Count;
        int progressRc = 0;
        WriteProgress(progressLogger, String.Format("Deleting {0} old categories...", nCountRc));
        // Categories cut out during the merge are deleted physically. Entries whose id was
        // imported again were already taken out of this dictionary by StoreCategory.
        foreach (QuestionCategory qc in _removedChildren.Values)
        {
          progressRc++;
          if (OnProgress != null)
            OnProgress(this, false, ((100 * progressRc) / nCountRc), ":AdminQuestionsImport.DeleteOldCategories", null);

          if (qc != null)
          {
            WriteProgress(progressLogger, String.Format("Deleting category {0}", (qc.Name is null) ? qc.Id.ToString() : qc.Name.GetText(new LanguagePrefs())));
            dataLayer.DeleteTasQuestionCategoryPhysical(qc.Id, _userId);
          }
        }
        ReduceServerLoad();

        SerializeOptions serialOpts = new SerializeOptions();
        serialOpts.OnProgress = OnProgress;

        WriteProgress(progressLogger, "Saving modified question-tree...");
        // Saves the new tree, but only the root and the branches whose creation id occurs in the
        // imported structure.
        if (_questionTree != null)
          SaveQuestionCategoryWithProgress(dataLayer, _qcNewQuestionTree, _questionTree, serialOpts);


        WriteProgress(progressLogger, "Saving existing deleted questions...");
        // The special categories were edited in memory during the merge and are saved whole with
        // default options.
        dataLayer.SaveQuestionCategory(_qcExistingDeletedQuestions, new SerializeOptions(), _userId);

        WriteProgress(progressLogger, "Saving existing topic groups...");
        dataLayer.SaveQuestionCategory(_qcExistingTopicGroups, new SerializeOptions(), _userId);

        WriteProgress(progressLogger, "Saving existing flat categories...");
        dataLayer.SaveQuestionCategory(_qcExistingFlatCategories, new SerializeOptions(), _userId);

        //create double referenced questions
        foreach (Guid catId in _doubleReferencedQuestions.Keys)
        {
          // For each old category that still references a question the import moved elsewhere, the
          // reference is replaced by a copy with a new id, a new creation id and a prefixed name.
          // The copy is saved first, then the category.
          QuestionCategory cat = FindCategoryById(_qcNewQuestionTree, catId);
          if (cat != null)
          {
            foreach (Guid qId in _doubleReferencedQuestions[catId])
            {
              Question q = dataLayer.GetQuestion(qId, SerializeOptions.Default);

              Question copyQ = (Question)q.Clone();
              copyQ.Id = Guid.NewGuid();
              copyQ.Name = CreateNameWithImportPrefix(q.Name);
              copyQ._creationId = Guid.NewGuid();
              copyQ.CreatedByUserId = _userId;
              copyQ.Created = DataLayer.DatabaseTime;
              copyQ.ModifiedByUserId = null;
              copyQ.Modified = null;

              dataLayer.SaveQuestion(copyQ, SerializeOptions.Default, _userId);

              cat.RemoveQuestionId(q.Id);
              cat.AddQuestion(copyQ);
            }
            dataLayer.SaveQuestionCategory(cat, SerializeOptions.Default, _userId);
          }
        }

        ReduceServerLoad();
        // Delete questions permanently
        {
          // Questions queued by RemoveCategory and not kept by a later replace are deleted
          // permanently. A failure is logged and the loop goes on. The action is logged with the
          // elapsed milliseconds only when something was queued.
          DateTime startTime = DateTime.Now;
          int nCount = _removedQuestions.Count;
          WriteProgress(progressLogger, String.Format("Deleting {0} old questions permanently...", nCount));
          int progress = 0;
          foreach (Guid qId in _removedQuestions)
          {
            progress++;
            if (OnProgress != null)
              OnProgress(this, false, ((100 * progress) / nCount), ":AdminQuestionsImport.DeleteOldQuestions", null);
            try
            {
              WriteProgress(progressLogger, String.Format("Deleting question id = '{0}'", qId));
              dataLayer.DeleteQuestionPermanent(qId);
            }
            catch (Exception ex)
            {
              log.Error(String.Format("DeleteQuestionPermanent id='{0}' failed.", qId), ex);
            }
          }
          if (nCount > 0)
            AppUser.LogAction(_mandatorId, _userId, EnumAction.DeleteQuestionsPermanentByImport, String.Format("{0} questions were deleted by import permanently from db.", nCount), Convert.ToInt32(DateTime.Now.Subtract(startTime).TotalMilliseconds), null);
        }
      }

      // The new tree is kept for rebuilding test pools, and the rest of the apply state is
      // released before the test phase.
      QuestionCategory newTree = _qcNewQuestionTree;
      _removedChildren = null;
      _qcExistingFlatCategories = null;
      _qcExistingTopicGroups = null;
      _qcExistingDeletedQuestions = null;
      _qcNewQuestionTree = null;
      _qcOrigQuestionTree = null;

      {
        //fixing test sessions after question deletion or question modification
        DataTable dt = dataLayer.GetTestTableByMandator(_mandatorId, false, true, _languageId, AppUser.Get(_userId, false));

        int progress = 0;
        Guid testId = Guid.Empty;

        // Every test of the mandator is checked. An exception for one test is logged with the last
        // read test id and does not stop the loop.
        WriteProgress(progressLogger, String.Format("Fixing frozen test sessions, check {0} tests...", dt.Rows.Count));
        foreach (DataRow dr in dt.Rows)
        {
          try
          {
            progress++;
            if (OnProgress != null)
              OnProgress(this, false, ((100 * progress) / dt.Rows.Count), ":AdminQuestionsImport.CorrectFrozenTestSessions", null);

            testId = (Guid)dr["id"];
            Test test = dataLayer.GetTest(testId, SerializeOptions.Default);
            if (test != null)
            {
              WriteProgress(progressLogger, String.Format("Check test \"{0}\"", test.Title ?? test.Id.ToString()));
              // The result says whether the pools changed; if they did, the frozen session is
              // rebuilt even when no session question was touched.
              bool bNeedsUpdate = test.RebuildQuestionPools(newTree); //write back dynamicly filled questionpools IDs

              if (test.FrozenTestSession != null)
              {
                foreach (TestSessionPart part in test.FrozenTestSession.Parts)
                {
                  foreach (TestSessionQuestion tsq in part.SessionQuestions)
                  {
                    // A session question counts as affected when it was queued for permanent
                    // deletion or saved during this import; one hit is enough to rebuild the
                    // frozen session.
                    if (_removedQuestions.Contains(tsq.Question.Id) || _savedQuestions.Contains(tsq.Question.Id) || bNeedsUpdate)
                    {//there is a session-question, which was affected by the import
                      bNeedsUpdate = true;
                      break;
                    }
                  }
                  if (bNeedsUpdate)
                    break;
                }

                if (bNeedsUpdate)
                {
                  TestSession newTestSession = TestSession.NewFromFrozenTestSession(test, dataLayer, true, false, false);
                  test.FrozenTestSession = newTestSession;
                }
              }

              if (bNeedsUpdate)
              {
                WriteProgress(progressLogger, String.Format("Updating test '{0}'", test.Title ?? test.Id.ToString()));
                test.Save(SerializeOptions.Default, _userId);
              }
            }
          }
          catch (Exception ex)
          {
            log.Error(String.Format("Update test id='{0}' failed.", testId), ex);
          }
        }
      }
      // True when at least one category was applied from the package; question-only changes do not
      // count.
      return nAffectedQuestionCategories > 0;
    }


    /// <summary>
    /// Switches all questions marked for replacement to synchronisation by timestamp.
    /// </summary>
    public void SyncQuestionsByTimeStamp()
    {
      // Only has an effect between ImportFromFile, which recreates the list, and
      // ApplyImportedToDatalayer. With ByTimestamp, a question whose stored Modified equals the
      // imported one is not saved again.
      foreach (IdPair item in _taskSyncQuestions)
      {
        if (item.SyncType == ETransferType.Replace)
          item.SyncType = ETransferType.ByTimestamp;
      }
    }

    #region private
    private void SaveQuestionCategoryWithProgress(DataLayerDb dataLayer, QuestionCategory complete, QuestionCategory imported, SerializeOptions options)
    {
      // Progress is now counted per category of the imported structure, restarting at zero.
      _maxProgressCount = imported.QuestionCategoryCountRecursively();
      _progressCount = 0;

      List<Guid> affectedCatIds = new List<Guid>();
      // Collects the creation ids of the categories in the imported structure;
      // SaveQuestionCategory saves the root plus only those nodes of the new tree whose creation
      // id is in this list.
      imported.CategoryCreationIds(ref affectedCatIds);
      SaveQuestionCategory(dataLayer, complete, affectedCatIds, options);
    }


    private void SaveQuestionCategory(DataLayerDb dataLayer, QuestionCategory complete, List<Guid> affectedCatIds, SerializeOptions options)
    {
      // The callback is removed during the data-layer save so only this method reports progress,
      // one step per saved category. It is restored afterwards so the recursive calls see it
      // again.
      LongTermOperationFeedbackDelegate prevOnProgress = options.OnProgress;
      options.OnProgress = null;

      dataLayer.SaveQuestionCategory(complete, options, 0, _userId, false);

      options.OnProgress = prevOnProgress;
      if (prevOnProgress != null)
      {
        _progressCount++;
        prevOnProgress(this, false, (100 * _progressCount) / _maxProgressCount, ":AdminQuestionsImport.SavingQuestionTree", null);
      }

      // Descends only into children whose creation id occurs in the imported structure.
      foreach (QuestionCategory child in complete.Children)
      {
        if (affectedCatIds.Contains(child.CreationId))
        {
          SaveQuestionCategory(dataLayer, child, affectedCatIds, options);
        }
      }
    }

    private bool ReadTaskSyncCategory(XmlReader reader)
    {
      Guid id;
      // Each task element needs a readable id, creation id and sync type; the first one missing
      // sets _errorMsg and aborts the import by returning false.
      if (!ReadAttributeAsGuid(reader, "id", out id))
      {
        _errorMsg = "Could not read attribute: id";
        return false;
      }

      Guid creationId;
      if (!ReadAttributeAsGuid(reader, XMLATTR_TASK_CREATIONID_NAME, out creationId))
      {
        _errorMsg = "Could not read attribute: creation_id";
        return false;
      }

      ETransferType syncType;
      try
      {
        // Enum.Parse throws on a missing or unknown value, and the catch turns that into an error
        // message.
        syncType = (ETransferType)Enum.Parse(typeof(ETransferType), reader.GetAttribute(XMLATTR_TASK_SYNCTYPE_NAME));
      }
      catch
      {
        _errorMsg = "Could not read attribute: sync_type";
        return false;
      }
      _taskSyncCategories.Add(new IdPair(id, creationId, syncType));
      // Advances past the element so the caller's loop sees the next sibling or the closing Tasks
      // element.
      reader.Read();
      return true;
    }

    private bool ReadTaskSyncQuestion(XmlReader reader)
    {
      Guid id;
      if (!ReadAttributeAsGuid(reader, "id", out id))
      {
        _errorMsg = "Could not read attribute: id";
        return false;
      }
      Guid creationId;
      if (!ReadAttributeAsGuid(reader, XMLATTR_TASK_CREATIONID_NAME, out creationId))
      {
        _errorMsg = "Could not read attribute: creation_id";
        return false;
      }

      ETransferType syncType;
      try
      {
        syncType = (ETransferType)Enum.Parse(typeof(ETransferType), reader.GetAttribute(XMLATTR_TASK_SYNCTYPE_NAME));
      }
      catch
      {
        _errorMsg = "Could not read attribute: sync_type";
        return false;
      }
      // A repeated id is added as another entry rather than merged; IdPair.FindById decides which
      // entry a lookup returns.
      _taskSyncQuestions.Add(new IdPair(id, creationId, syncType));
      reader.Read();
      return true;
    }

    private bool ReadDataCategories(XmlReader reader, ref string seminars)
    {
      try
      {
        // Reads consecutive category elements of the four known kinds and leaves the loop at the
        // first other node. A later entry with the same id replaces an earlier one.
        while (true)
        {
          QuestionCategory qc = null;
          if (reader.Name == "QuestionCategorySeminar")
          {
            qc = QuestionCategorySeminar.NewFromXml(reader, new SerializeOptions());
            QuestionCategorySeminar qcs = (QuestionCategorySeminar)qc;
            // Names are joined with ", ", so seminars "A" and "B" give "A, B".
            if (seminars != string.Empty)
              seminars += ", ";
            seminars += qcs.Name.GetText(_languageId, true);
          }
          else if (reader.Name == "QuestionCategoryTopic")
            qc = QuestionCategoryTopic.NewFromXml(reader, new SerializeOptions());
          else if (reader.Name == "QuestionCategoryLearningTarget")
            qc = QuestionCategoryLearningTarget.NewFromXml(reader, new SerializeOptions());
          else if (reader.Name == "QuestionCategory")
            qc = QuestionCategory.NewFromXml(reader, new SerializeOptions());
          else
            break;

          if (qc != null)
            _dataCategories[qc.Id] = qc;
          ReduceServerLoad();
          reader.Read();
        }

        ReadEndElement(reader, XMLELEM_QUESTIONCATEGORIES_NAME);
        return true;
      }
      catch (Exception ex)
      {
        _errorMsg = "Error reading question-category data!\n" + ex.Message;
        return false;
      }
    }

    private bool ReadDataQuestions(XmlReader reader)
    {
      try
      {
        // Same pattern as ReadDataCategories for Question elements only. A parse error becomes an
        // error message and false.
        while (reader.Name == "Question")
        {//get a question

          Question question = Question.NewFromXml(reader, new SerializeOptions());

          if (question != null)
            _dataQuestions[question.Id] = question;
          ReduceServerLoad();
          reader.Read();
        }

        ReadEndElement(reader, XMLELEM_QUESTIONS_NAME);
        return true;
      }
      catch (Exception ex)
      {
        _errorMsg = "Error reading question data!\n" + ex.Message;
        return false;
      }
    }

    private bool ReadDataFlatCategories(XmlReader reader)
    {
      try
      {
        // Flat categories are read as plain QuestionCategory elements; StoreFlatCategories later
        // matches their question ids for each question.
        while (reader.Name == "QuestionCategory")
        {//get a flat category

          QuestionCategory qc = QuestionCategory.NewFromXml(reader, new SerializeOptions());

          if (qc != null)
            _dataFlatCategories[qc.Id] = qc;
          ReduceServerLoad();
          reader.Read();
        }

        ReadEndElement(reader, XMLELEM_FLATCATEGORIES_NAME);
        return true;
      }
      catch (Exception ex)
      {
        _errorMsg = "Error reading flat-category data!\n" + ex.Message;
        return false;
      }
    }

    private bool ReadStructure(XmlReader reader)
    {
      // _questionTree is reset only at the start of ImportFromFile, so a second Structure anywhere
      // in the same file is rejected.
      if (_questionTree != null)
      {
        _errorMsg = "Error multiple question-trees are in the package, only one is allowed!"; //Fehler: der Sync-Ordner enthält mehrere Katalog-Bäume, es darf aber nur einen geben!
        return false;
      }

      try
      {
        _questionTree = QuestionCategory.NewFromXml(reader, new SerializeOptions());
        ReduceServerLoad();
        reader.Read();
        return true;
      }
      catch (Exception ex)
      {
        _errorMsg = "Error reading structure of question-tree!\n" + ex.Message;
        return false;
      }
    }

    /// <summary>
    /// Applies one node of the imported structure and then its subtree, depth first with parents
    /// before children, and returns the number of categories applied. A node is applied only when a
    /// non-Skip task entry and package data exist for its id; otherwise only its questions and
    /// children are processed. Once a node is applied, its Id and creation id match the stored
    /// category, which StoreCategory and StoreQuestion rely on when children look up their parent.
    /// </summary>
    private int ApplyCategory(DataLayerDb dl, QuestionCategory qc, LongTermOperationFeedbackDelegate OnProgress, TextWriter progressLogger)
    {
      if (qc == null)
        return 0;

      int nAffectedQuestionCategories = 0;

      qc.MandatorId = _mandatorId;

      IdPair pair = IdPair.FindById(_taskSyncCategories, qc.Id);
      if (pair != null && pair.SyncType != ETransferType.Skip && _dataCategories.ContainsKey(qc.Id))
      {
        QuestionCategory importedCat = _dataCategories[qc.Id];
        // An existing category is looked up first by id, then by creation id, and only within the
        // original tree.
        QuestionCategory existingCat = FindCategoryById(_qcOrigQuestionTree, qc.Id);

        if (existingCat == null)
          existingCat = FindCategoryByCreationId(_qcOrigQuestionTree, qc.CreationId);

        // NewId gives the category a new id. Only when a matching category exists are the name
        // prefixed and a fresh creation id assigned, so both can coexist. Clearing existingCat
        // keeps StoreCategory from cutting the existing one out.
        if (pair.SyncType == ETransferType.NewId)
        {
          importedCat.Id = Guid.NewGuid();

          if (existingCat != null)
          {
            importedCat.Name = CreateNameWithImportPrefix(importedCat.Name);
            importedCat._creationId = Guid.NewGuid();
          }

          existingCat = null;

          importedCat.CreatedByUserId = _userId;
          importedCat.Created = DataLayer.DatabaseTime;
          importedCat.ModifiedByUserId = null;
          importedCat.Modified = null;
        }
        else if (pair.SyncType == ETransferType.Replace)
        {
          // Replace keeps the id and creation data of the matched category, or takes a new id when
          // nothing matches. A missing creator falls back to the current user and the database
          // time.
          if (existingCat != null)
          {
            importedCat.Id = existingCat.Id;
            importedCat.CreatedByUserId = existingCat.CreatedByUserId;
            importedCat.Created = existingCat.Created;
          }
          else
          {
            importedCat.Id = Guid.NewGuid();
            importedCat.CreatedByUserId = _userId;
            importedCat.Created = DataLayer.DatabaseTime;
          }
          if (!importedCat.CreatedByUserId.HasValue)
          {
            importedCat.CreatedByUserId = _userId;
            importedCat.Created = DataLayer.DatabaseTime;
          }
          importedCat.ModifiedByUserId = _userId;
          importedCat.Modified = DataLayer.DatabaseTime;
        }

        importedCat.MandatorId = _mandatorId;

        // Writes the stored identity back into the structure node, so its children and
        // StoreQuestion find this category in the new tree.
        qc.Id = importedCat.Id;
        qc._creationId = importedCat.CreationId;

        StoreCategory(dl, qc, importedCat, existingCat);

        nAffectedQuestionCategories += 1;
        
        _progressCount++;
        WriteProgress(progressLogger, String.Format("Imported question category \"{0}\"", (qc.Name is null) ? qc.Id.ToString() : qc.Name.GetText(new LanguagePrefs())));

        if (OnProgress != null)
          OnProgress(this, false, (100 * _progressCount) / _maxProgressCount, null, null);
      }


      // Each question id of this node is handled like the category: it is skipped unless a
      // non-Skip task entry and package data exist. An existing question is looked up in the
      // database by id within the mandator, then by creation id.
      foreach (Guid qId in qc.QuestionIds)
      {
        IdPair pair2 = IdPair.FindById(_taskSyncQuestions, qId);
        if (pair2 != null && pair2.SyncType != ETransferType.Skip && _dataQuestions.ContainsKey(qId))
        {
          bool saveQuestion = true;
          Question importedQ = _dataQuestions[qId];
          Question existingQ = FindQuestionById(dl, qId);

          if (existingQ == null)
            existingQ = FindQuestionByCreationId(dl, importedQ.CreationId);

          // Stays null except for ByTimestamp, where it holds the imported modification time.
          DateTime? importedModifiedTime = null;

          if (pair2.SyncType == ETransferType.NewId)
          {
            importedQ.Id = Guid.NewGuid();

            if (existingQ != null)
            {
              importedQ.Name = CreateNameWithImportPrefix(importedQ.Name);
              importedQ._creationId = Guid.NewGuid();
            }
            existingQ = null;

            importedQ.CreatedByUserId = _userId;
            importedQ.Created = DataLayer.DatabaseTime;
            importedQ.ModifiedByUserId = null;
            importedQ.Modified = null;
          }
          else if (pair2.SyncType == ETransferType.Replace)
          {
            if (existingQ != null)
            {
              importedQ.Id = existingQ.Id;
              importedQ.CreatedByUserId = existingQ.CreatedByUserId;
              importedQ.Created = existingQ.Created;
              // An existing solution that has layoutable elements is kept in place of the imported
              // one.
              if (existingQ.Solution != null && existingQ.Solution.LayoutableElements.Count > 0) //backward compatibility: old import files could not restore the solution
                importedQ.Solution = existingQ.Solution;
              if (!_overrideQuestionLock)
                importedQ.Locked = existingQ.Locked;

              // A question queued for permanent deletion when its old category was cut out is
              // kept, because it is stored again under the same id.
              if (_removedQuestions.Contains(existingQ.Id))
                _removedQuestions.Remove(existingQ.Id);
            }
            else
            {
              importedQ.Id = Guid.NewGuid();
              importedQ.CreatedByUserId = _userId;
              importedQ.Created = DataLayer.DatabaseTime;
            }
            if (!importedQ.CreatedByUserId.HasValue)
            {
              importedQ.CreatedByUserId = _userId;
              importedQ.Created = DataLayer.DatabaseTime;
            }
            importedQ.ModifiedByUserId = _userId;
            importedQ.Modified = DataLayer.DatabaseTime;
          }
          else if (pair2.SyncType == ETransferType.ByTimestamp)
          {
            // The imported time falls back from Modified to Created and then to the database time.
            importedModifiedTime = importedQ.Modified;
            if (importedModifiedTime == null) importedModifiedTime = importedQ.Created;
            if (importedModifiedTime == null) importedModifiedTime = DataLayer.DatabaseTime;

            if (existingQ != null)
            {
              // A stored, not deleted question whose Modified equals the imported Modified is
              // placed in the tree but not saved again.
              if (existingQ.Deleted == null && existingQ.Modified != null && importedQ.Modified != null && existingQ.Modified == importedQ.Modified)
              { //modified times are the same, so nothing changed.. no update needed
                saveQuestion = false;
              }

              importedQ.Id = existingQ.Id;
              importedQ.CreatedByUserId = existingQ.CreatedByUserId;
              importedQ.Created = existingQ.Created;

              // The creation time is pulled back so it is never later than the modification time
              // taken over below.
              if (existingQ.Created != null && existingQ.Created > importedModifiedTime)
                importedQ.Created = importedModifiedTime;

              if (!_overrideQuestionLock)
                importedQ.Locked = existingQ.Locked;

              if (_removedQuestions.Contains(existingQ.Id))
                _removedQuestions.Remove(existingQ.Id);
            }
            else
            {
              importedQ.Id = Guid.NewGuid();
              importedQ.CreatedByUserId = _userId;
              importedQ.Created = importedModifiedTime;
            }
            if (!importedQ.CreatedByUserId.HasValue)
            {
              importedQ.CreatedByUserId = _userId;
            }
            importedQ.ModifiedByUserId = _userId;
            importedQ.Modified = importedModifiedTime;
          }


          importedQ.MandatorId = _mandatorId;
          // Edit locks never carry over from the package.
          importedQ.LockedByUser = null;
          importedQ.LockedTime = null;

          // The category passed in is the node of the imported structure that contains the
          // question. Its id was rewritten earlier in the walk, so StoreQuestion can find the
          // matching category in the new tree.
          StoreQuestion(dl, _questionTree.ContainsQuestionId(qId, true), importedQ, existingQ, saveQuestion);

          // When an existing question keeps its id and the original tree listed it in other
          // categories, each of those is remembered so ApplyImportedToDatalayer later gives it its
          // own copy. A category matching this node by id or creation id is excluded.
          if (importedQ != null && existingQ != null && importedQ.Id == existingQ.Id)
          {
            List<QuestionCategory> oldCats = FindQuestionParentCategories(_qcOrigQuestionTree, existingQ.Id);
            if (oldCats.Count > 1 || (oldCats.Count == 1 && oldCats[0].Id != qc.Id && oldCats[0].CreationId != qc.CreationId)) //question would be double referenced
            {
              foreach (QuestionCategory oldCat in oldCats)
              {
                if (oldCat.Id != qc.Id && oldCat.CreationId != qc.CreationId)
                {
                  if (!_doubleReferencedQuestions.ContainsKey(oldCat.Id))
                    _doubleReferencedQuestions.Add(oldCat.Id, new List<Guid>());
                  if (!_doubleReferencedQuestions[oldCat.Id].Contains(existingQ.Id))
                    _doubleReferencedQuestions[oldCat.Id].Add(existingQ.Id);
                }
              }
            }
          }

          // Flat-category membership is taken from the package by the package id of the question.
          StoreFlatCategories(dl, qId, importedQ);
          
          _progressCount++;

          WriteProgress(progressLogger, String.Format("Imported question \"{0}\"", (importedQ.Name is null) ? importedQ.Id.ToString() : importedQ.Name.GetText(new LanguagePrefs())));
          if (OnProgress != null)
            OnProgress(this, false, (100 * _progressCount) / _maxProgressCount, null, null);
        }
      }

      ReduceServerLoad();
      //check exludingQuestionIds and correct old id's afterwards
      foreach (Guid qId in qc.QuestionIds)
      {
        // Exclusion lists hold package ids. Any that maps to a question whose Id changed during
        // this run is replaced by the new id, and the question is saved again; for example, an
        // exclusion of package id X whose question received id Y becomes Y.
        IdPair pair2 = IdPair.FindById(_taskSyncQuestions, qId);
        if (pair2 != null && pair2.SyncType != ETransferType.Skip && _dataQuestions.ContainsKey(qId))
        {
          Question q = _dataQuestions[qId];
          bool bSave = false;
          for (int i = 0; i < q.ExcludingQuestions.Count; i++)
          {
            Guid x = q.ExcludingQuestions[i];
            if (_dataQuestions.ContainsKey(x))
            {
              Question qx = _dataQuestions[x];
              if (qx.Id != x)
              {
                q.ExcludingQuestions[i] = qx.Id;
                bSave = true;
              }
            }
          }
          if (bSave)
          {
            if (!_savedQuestions.Contains(qId))
              _savedQuestions.Add(qId);
            dl.SaveQuestion(q, SerializeOptions.Default, _userId);
          }
        }
      }
      ReduceServerLoad();
      // Children are applied after this node, so their parent already exists in the new tree.
      foreach (QuestionCategory child in qc.Children)
      {//save all children / sub tests
        nAffectedQuestionCategories += ApplyCategory(dl, child, OnProgress, progressLogger);
      }
      return (nAffectedQuestionCategories);
    }

    /// <returns>the stored version of the category</returns>
    private QuestionCategory StoreCategory(DataLayerDb dl, QuestionCategory qc, QuestionCategory qcImported, QuestionCategory qcReplaceExisting)
    {
      // Inserts the imported category into the new tree under the matching parent and returns it.
      // It returns null when an argument or tree is missing or no parent can be found.
      if (dl == null || _qcOrigQuestionTree == null || _qcNewQuestionTree == null || qc == null || qcImported == null)
        return null;

      // A matched existing category is cut out of the new tree, and RemoveCategory queues it, its
      // descendants and all their questions for deletion.
      if (qcReplaceExisting != null)
      {
        QuestionCategory cNew = FindCategoryById(_qcNewQuestionTree, qcReplaceExisting.Id);
        if (cNew != null)
        {
          QuestionCategory p = cNew.Parent;
          if (p != null)
          {
            p.RemoveChild(cNew);
            RemoveCategory(cNew);
          }
        }
      }

      QuestionCategory p2;
      // Seminars and parentless categories go directly under the root. Other categories go under
      // their parent, looked up in the new tree by id, then by creation id, and otherwise created
      // from a copy of the structure parent through a recursive call.
      if (qc.Parent != null && !(qc is QuestionCategorySeminar))
      {
        p2 = FindCategoryById(_qcNewQuestionTree, qc.Parent.Id);
        if (p2 == null)
          p2 = FindCategoryByCreationId(_qcNewQuestionTree, qc.Parent.CreationId);

        if (p2 == null)
          p2 = StoreCategory(dl, qc.Parent, CloneCategory(qc.Parent), null);
      }
      else
      {
        p2 = _qcNewQuestionTree;
      }

      if (p2 == null)
        return null;

      // A topic's subject group is replaced by the matching or newly created entry under the
      // topic-groups category.
      if (qcImported is QuestionCategoryTopic)
      {
        QuestionCategoryTopic qct = ((QuestionCategoryTopic)qcImported);
        if (qct.SubjectGroup != null)
          qct.SubjectGroup = StoreSubjectGroup(qct.SubjectGroup);
      }

      // The imported category starts without questions and polls; StoreQuestion adds the questions
      // one by one.
      qcImported.RealQuestionIds.Clear();
      qcImported.PollIds.Clear();

      p2.AddChild(qcImported);

      // If the imported category kept the id of the one just cut out, as with Replace and an
      // existing match, it is taken off the deletion list again.
      if (_removedChildren.ContainsKey(qcImported.Id))
        _removedChildren.Remove(qcImported.Id);

      return qcImported;
    }

    /// <returns>the stored version of a question row</returns>
    private Question StoreQuestion(DataLayerDb dl, QuestionCategory qc, Question qImported, Question qReplaceExisting, bool saveQuestion)
    {
      if (dl == null || _qcOrigQuestionTree == null || _qcNewQuestionTree == null || _qcExistingDeletedQuestions == null || qc == null || qImported == null)
        return null;

      // The old reference is removed from the new tree or, if the question was not there, from the
      // deleted-questions category, so the question ends up only where it is added below.
      if (qReplaceExisting != null)
      {
        QuestionCategory catNewQuestionTree = _qcNewQuestionTree.ContainsQuestionId(qReplaceExisting.Id, true);
        if (catNewQuestionTree != null)
        {
          catNewQuestionTree.RemoveQuestionId(qReplaceExisting.Id);
        }
        else
        {
          if (_qcExistingDeletedQuestions.ContainsQuestionId(qReplaceExisting.Id, true) != null)
            _qcExistingDeletedQuestions.RemoveQuestionId(qReplaceExisting.Id);
        }
      }

      // Same parent lookup as in StoreCategory: by id, then by creation id, then a new copy of the
      // given category.
      QuestionCategory p2 = FindCategoryById(_qcNewQuestionTree, qc.Id);

      if (p2 == null)
        p2 = FindCategoryByCreationId(_qcNewQuestionTree, qc.CreationId);

      if (p2 == null)
        p2 = StoreCategory(dl, qc, CloneCategory(qc), null);

      if (p2 == null)
        return null;

      p2.AddQuestion(qImported);

      // Saved ids are recorded so that the test phase can rebuild sessions that use them.
      if (saveQuestion)
      {
        if (!_savedQuestions.Contains(qImported.Id))
          _savedQuestions.Add(qImported.Id);
        dl.SaveQuestion(qImported, new SerializeOptions(), _userId);
      }

      return qImported;
    }

    /// <param name="importedId">id of the question in the imported package</param>
    /// <param name="q">the question as it is stored</param>
    /// <returns>false if the flat categories could not be updated</returns>
    private bool StoreFlatCategories(DataLayerDb dl, Guid importedId, Question q)
    {
      // Makes the question's flat-category membership follow the package: it is added to each
      // existing flat category the package lists it under and removed from the others. Matching
      // uses the package id, while q is the question as stored.
      if (dl == null || _qcExistingFlatCategories == null)
        return false;

      List<IdPair> categories = new List<IdPair>();
      foreach (QuestionCategory importedQC in _dataFlatCategories.Values)
      {
        if (importedQC.QuestionIds.Contains(importedId))
        {
          categories.Add(new IdPair(importedQC.Id, importedQC.CreationId, ETransferType.Replace));
        }
      }

      // Existing flat categories are matched by id, then by creation id; a matched entry leaves
      // the pending list so it is not created again.
      foreach (QuestionCategory existingQC in _qcExistingFlatCategories.Children)
      {
        IdPair pair = IdPair.FindById(categories, existingQC.Id);
        if (pair == null)
          pair = IdPair.FindByCreationId(categories, existingQC.CreationId);

        if (pair != null)
        {
          if (!existingQC.QuestionIds.Contains(q.Id))
            existingQC.AddQuestion(q);
          categories.Remove(pair);
        }
        else
        {
          if (existingQC.QuestionIds.Contains(q.Id))
            existingQC.RemoveQuestionId(q.Id);
        }
      }


      // Package flat categories still pending do not exist yet; each is added as a copy with a new
      // id and the package's creation id, with this question added.
      foreach (IdPair pair in categories)
      {
        QuestionCategory qc = _dataFlatCategories[pair.Id];
        if (qc != null)
        {
          QuestionCategory newQC = (QuestionCategory)qc.Clone();
          newQC.Id = Guid.NewGuid();
          newQC._creationId = qc.CreationId;
          newQC.MandatorId = _mandatorId;

          newQC.CreatedByUserId = _userId;
          newQC.Created = DataLayer.DatabaseTime;
          newQC.ModifiedByUserId = null;
          newQC.Modified = null;

          newQC.AddQuestion(q);

          _qcExistingFlatCategories.AddChild(newQC);
        }
      }

      return true;
    }

    /// <summary>
    /// Finds the stored subject group under the topic-groups category by id, then by creation id. A
    /// new one is a copy with a new id; an existing one takes over name and description and is
    /// marked as modified by the current user.
    /// </summary>
    private QuestionCategory StoreSubjectGroup(QuestionCategory qcImportedSubjectGroup)
    {
      if (qcImportedSubjectGroup == null || _qcExistingTopicGroups == null)
        return null;

      QuestionCategory existingSubjectGroup = FindCategoryById(_qcExistingTopicGroups, qcImportedSubjectGroup.Id);

      if (existingSubjectGroup == null)
        existingSubjectGroup = FindCategoryByCreationId(_qcExistingTopicGroups, qcImportedSubjectGroup.CreationId);

      if (existingSubjectGroup == null)
      {
        existingSubjectGroup = (QuestionCategory)qcImportedSubjectGroup.Clone();
        existingSubjectGroup.Id = Guid.NewGuid();
        existingSubjectGroup._creationId = qcImportedSubjectGroup.CreationId;

        existingSubjectGroup.MandatorId = _mandatorId;
        existingSubjectGroup.CreatedByUserId = _userId;
        existingSubjectGroup.Created = DataLayer.DatabaseTime;
        existingSubjectGroup.ModifiedByUserId = null;
        existingSubjectGroup.Modified = null;

        _qcExistingTopicGroups.AddChild(existingSubjectGroup);
      }
      else
      {
        existingSubjectGroup.ModifiedByUserId = _userId;
        existingSubjectGroup.Modified = DataLayer.DatabaseTime;

        existingSubjectGroup.Name = qcImportedSubjectGroup.Name;
        existingSubjectGroup.Description = qcImportedSubjectGroup.Description;
      }

      return existingSubjectGroup;
    }

    /// <summary>
    /// Records the category and all its descendants in _removedChildren and queues every question
    /// id they contain for permanent deletion, without duplicates.
    /// </summary>
    private void RemoveCategory(QuestionCategory qc)
    {
      _removedChildren[qc.Id] = qc;

      if (qc != null)
      {
        foreach (Guid qId in qc.QuestionIds)
        {
          if (!_removedQuestions.Contains(qId))
            _removedQuestions.Add(qId);
        }
      }
      foreach (QuestionCategory child in qc.Children)
      {
        RemoveCategory(child);
      }
    }

    /// <summary>
    /// Copy of a category without children, questions and polls, keeping its creation id. Creator
    /// and modifier are set to the current user when the referenced user is not found or belongs to
    /// another mandator; a missing creator is set to the current user too.
    /// </summary>
    private QuestionCategory CloneCategory(QuestionCategory qcOrig)
    {
      if (qcOrig == null)
        return null;

      QuestionCategory qc = (QuestionCategory)qcOrig.Clone();
      qc.SetCreationId(qcOrig.CreationId);
      qc.Children.Clear();
      qc.RealQuestionIds.Clear();
      qc.PollIds.Clear();


      if (!qc.CreatedByUserId.HasValue)
        qc.CreatedByUserId = _userId;
      else
      {
        DataRow drUser = BOUser.Select(qc.CreatedByUserId.Value);
        if (drUser == null || (Guid)drUser["mandator_id"] != _mandatorId)
          qc.CreatedByUserId = _userId;
      }

      if (qc.ModifiedByUserId.HasValue)
      {
        DataRow drUser = BOUser.Select(qc.ModifiedByUserId.Value);
        if (drUser == null || (Guid)drUser["mandator_id"] != _mandatorId)
          qc.ModifiedByUserId = _userId;
      }

      return qc;
    }


    /// <summary>
    /// Builds a name with the prefix in every language of the old name; prefix "*" and "Algebra"
    /// give "*_Algebra".
    /// </summary>
    private PlainMultilingualText CreateNameWithImportPrefix(PlainMultilingualText oldName)
    {
      PlainMultilingualText newName = PlainMultilingualText.New("", _languageId);
      foreach (int lid in oldName.GetLanguages())
        newName.AddText(_importPrefix + "_" + oldName.GetText(lid, true), lid);
      return newName;
    }

    /// <summary>
    /// Depth-first search that returns the first category with this id, the root included, and null
    /// for a null tree.
    /// </summary>
    private QuestionCategory FindCategoryById(QuestionCategory qc, Guid id)
    {
      if (qc == null)
        return null;

      if (qc.Id == id)
        return qc;

      foreach (QuestionCategory child in qc.Children)
      {
        QuestionCategory r = FindCategoryById(child, id);
        if (r != null)
          return r;
      }
      return null;
    }

    /// <summary>
    /// Collects every category in the subtree that lists the question, in depth-first order; an
    /// empty list means none.
    /// </summary>
    private List<QuestionCategory> FindQuestionParentCategories(QuestionCategory qc, Guid qId)
    {
      List<QuestionCategory> possibleParents = new List<QuestionCategory>();

      if (qc != null)
      {
        if (qc.QuestionIds.Contains(qId))
          possibleParents.Add(qc);

        foreach (QuestionCategory child in qc.Children)
        {
          List<QuestionCategory> childParents = FindQuestionParentCategories(child, qId);
          if (childParents.Count > 0)
            possibleParents.AddRange(childParents);
        }
      }

      return possibleParents;
    }

    /// <summary>
    /// Asks the data layer for the id of this mandator's category with the creation id, then
    /// searches the given tree for it.
    /// </summary>
    private QuestionCategory _FindCategoryByCreationId(DataLayerDb dl, QuestionCategory qc, Guid creationId)
    {
      if (dl == null)
        return null;

      Guid? categoryId = dl.GetQuestionCategoryIdByCreationId(_mandatorId, creationId);

      if (categoryId == null)
        return null;

      return FindCategoryById(qc, (Guid)categoryId);
    }

    /// <summary>
    /// Same search as FindCategoryById, but on creation ids.
    /// </summary>
    private QuestionCategory FindCategoryByCreationId(QuestionCategory qc, Guid creationId)
    {
      if (qc == null)
        return null;

      if (qc.CreationId == creationId)
        return qc;

      foreach (QuestionCategory child in qc.Children)
      {
        QuestionCategory r = FindCategoryByCreationId(child, creationId);
        if (r != null)
          return r;
      }
      return null;
    }

    /// <summary>
    /// Returns only a question of this mandator; a question of another mandator is treated as not
    /// found.
    /// </summary>
    private Question FindQuestionById(DataLayerDb dl, Guid id)
    {
      if (dl == null)
        return null;

      Question q = dl.GetQuestion(id, new SerializeOptions(false, 0));

      if (q != null && q.MandatorId == this._mandatorId)
        return q;

      return null;
    }

    /// <summary>
    /// The data-layer lookup is limited to this mandator.
    /// </summary>
    private Question FindQuestionByCreationId(DataLayerDb dl, Guid creationId)
    {
      if (dl == null)
        return null;

      Guid? questionId = dl.GetQuestionIdByCreationId(_mandatorId, creationId);

      if (questionId == null)
        return null;

      return dl.GetQuestion((Guid)questionId, new SerializeOptions(false, 0));
    }
    #endregion

    /// <summary>
    /// Summary of a read sync package
    /// </summary>
    public class PackageInfo
    {
      public string PackageName = string.Empty;
      public string UserName = string.Empty;
      public string CreationDate = string.Empty;
      /// <summary>
      /// -1 stays when nothing was read; ImportFromFile sets both counts from the task lists.
      /// </summary>
      public int NrQuestionCategories = -1;
      public int NrQuestions = -1;
      public string Seminars = string.Empty;
    }
  }
}
