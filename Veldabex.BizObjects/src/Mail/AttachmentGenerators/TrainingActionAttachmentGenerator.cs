/*
 * Collects mail attachments for a training action by loading each stored file by id and wrapping
 * its bytes in a memory stream. The chosen files come first, in their given order, followed by the
 * three list files in the fixed order participants, expectations, overnight. A file whose content
 * cannot be read is logged and skipped, so the result may hold fewer attachments than ids.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Mail;
using log4net;

namespace Veldabex.BizObjects.Mail.AttachmentGenerators
{
    /// <summary>
    /// The attachments of a training action's mail: the stored files chosen for it (named by
    /// AttachmentFileNames where a name is given at the same place) and the participants,
    /// expectations and overnight lists made for the training.
    /// </summary>
    public class TrainingActionAttachmentGenerator : IAttachmentGenerator
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(TrainingActionAttachmentGenerator));

        private readonly int _userId;
        private readonly Guid _trainingId;
        private readonly List<Guid> _fileIds;
        private readonly List<string> _fileNames;
        /// <summary>
        /// The three optional list file ids are kept in a fixed order, and null slots are skipped
        /// when attaching.
        /// </summary>
        private readonly Guid?[] _listFileIds;

        public TrainingActionAttachmentGenerator(int userId, Guid trainingId, List<Guid> AttachmentFileIDs = null, List<string> AttachmentFileNames = null,
            Guid? AttachmentFileIDParticipantsList = null, Guid? AttachmentFileIDExpectationsList = null, Guid? AttachmentFileIDOvernighList = null)
        {
            _userId = userId;
            _trainingId = trainingId;
            _fileIds = AttachmentFileIDs ?? new List<Guid>();
            _fileNames = AttachmentFileNames ?? new List<string>();
            _listFileIds = new[] { AttachmentFileIDParticipantsList, AttachmentFileIDExpectationsList, AttachmentFileIDOvernighList };
        }

        public IEnumerable<Attachment> GetAttachments()
        {
            var attachments = new List<Attachment>();
            for (int i = 0; i < _fileIds.Count; i++)
            {
                // Names pair with ids by position: with ids [a, b, c] and names ["x.pdf"], only a
                // is attached as x.pdf, while b and c keep their stored file names.
                AddFile(attachments, _fileIds[i], i < _fileNames.Count ? _fileNames[i] : null);
            }
            foreach (Guid? listFileId in _listFileIds)
            {
                if (listFileId.HasValue)
                    AddFile(attachments, listFileId.Value, null);
            }
            return attachments;
        }

        private void AddFile(List<Attachment> attachments, Guid fileId, string name)
        {
            string fileName = null, mimeType = null;
            byte[] content = null;
            int size = 0;
            // SelectFile fills the ref locals, and content still being null is the not-found
            // signal checked next.
            BOFiles.SelectFile(fileId, ref fileName, ref mimeType, ref content, ref size);
            if (content == null)
            {
                log.WarnFormat("File {0} of a mail on training {1} for user {2} not found; not attached", fileId, _trainingId, _userId);
                return;
            }
            // The Attachment takes over the stream, so it stays open until the attachment is
            // disposed. An empty override name falls back to the stored name, and a missing MIME
            // type falls back to application/octet-stream.
            attachments.Add(new Attachment(new MemoryStream(content), string.IsNullOrEmpty(name) ? fileName : name,
                string.IsNullOrEmpty(mimeType) ? "application/octet-stream" : mimeType));
        }
    }
}
