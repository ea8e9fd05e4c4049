using System;
using System.IO;
using System.Xml;
using Veldabex.BizObjects;
using Veldabex.Core.Enums;

namespace Veldabex.IO
{
    /// <summary>
    /// Export of items of a mandator to an XML file and their import into a mandator: Export
    /// writes the XML of the items asked for, Import reads it back, saves what it holds and logs
    /// the action for the user.
    /// </summary>
    [Serializable]
    public abstract class XmlImportExportBase
    {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(XmlImportExportBase));

        /// <summary>
        /// The attribute of the root element that carries the application version that wrote
        /// the file.
        /// </summary>
        protected const string XMLAppVersionName = "appVersion";

        protected static readonly string Eoln = Environment.NewLine;

        protected Guid _mandatorId;
        protected AppUser _user;
        protected string _errorMsg = string.Empty;

        [NonSerialized]
        private TextWriter _progressLogger;

        protected XmlImportExportBase(Guid mandatorId, AppUser user) : this(mandatorId, user, null)
        {
        }

        protected XmlImportExportBase(Guid mandatorId, AppUser user, TextWriter progressLogger)
        {
            _mandatorId = mandatorId;
            _user = user;
            _progressLogger = progressLogger;
        }

        /// <summary>
        /// The version of the running application, written into every export.
        /// </summary>
        protected static string ApplicationVersion
        {
            get { return typeof(XmlImportExportBase).Assembly.GetName().Version.ToString(); }
        }

        public string LastErrorMessage
        {
            get { return _errorMsg; }
        }

        /// <summary>
        /// What the last import reports of the items it took over.
        /// </summary>
        public string LastLogDescription { get; private set; }

        /// <summary>
        /// The application version that the root element the reader stands on names; the running
        /// one when it names none.
        /// </summary>
        protected static string ReadApplicationVersion(XmlReader reader)
        {
            string version = reader.GetAttribute(XMLAppVersionName);
            return string.IsNullOrEmpty(version) ? ApplicationVersion : version;
        }

        /// <summary>
        /// Writes a line to the progress log, where there is one.
        /// </summary>
        protected void WriteProgress(string text)
        {
            if (_progressLogger != null)
            {
                _progressLogger.WriteLine(DateTime.Now.ToString() + " " + text);
                _progressLogger.Flush();
            }
        }

        protected abstract bool ImportFromXml(XmlReader reader, out string logDescription, out EnumAction action);

        protected abstract void WriteXML(XmlWriter writer, string[] itemsToExport);

        /// <summary>
        /// Writes the items with these ids to the stream.
        /// </summary>
        public void Export(Stream output, string[] itemsToExport)
        {
            XmlWriterSettings settings = new XmlWriterSettings();
            settings.Indent = true;
            using (XmlWriter writer = XmlWriter.Create(output, settings))
            {
                WriteXML(writer, itemsToExport);
            }
        }

        /// <summary>
        /// Reads the items of the stream into the mandator and logs the import for the user;
        /// false when they could not be taken over.
        /// </summary>
        public bool Import(Stream input)
        {
            XmlReaderSettings settings = new XmlReaderSettings();
            settings.DtdProcessing = DtdProcessing.Prohibit;
            settings.XmlResolver = null;
            settings.IgnoreWhitespace = true;
            settings.IgnoreComments = true;
            string logDescription;
            EnumAction action;
            bool result;
            using (XmlReader reader = XmlReader.Create(input, settings))
            {
                result = ImportFromXml(reader, out logDescription, out action);
            }
            LastLogDescription = logDescription;
            if (_user != null)
            {
                try
                {
                    AppUser.LogAction(_mandatorId, _user.UserId, action, logDescription);
                }
                catch (Exception ex)
                {
                    log.Warn("Could not log the import.", ex);
                }
            }
            return result;
        }
    }
}
