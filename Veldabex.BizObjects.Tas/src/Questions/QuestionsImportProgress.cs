/*
 * Runs a question import as a long-term operation: the constructor builds a QuestionsImport from
 * the caller's identity and import options, and Run applies that importer's data to a data layer
 * while forwarding progress callbacks.
 */
using System;

using WELRODOR.Utils;

namespace Veldabex.BizObjects.Tas.Questions
{
	public class QuestionsImportProgress : LongTermOperationBase
	{
		#region Private Members
		private QuestionsImport _importer = null;
		public QuestionsImport Importer { get { return _importer; } set { _importer = value; } }
		#endregion

		public QuestionsImportProgress(System.Guid mandatorId, int userId,
			string userName, int languageId, string importPrefix, bool overrideQuestionLock)
		{
			_importer = new QuestionsImport(mandatorId, userId, userName, languageId, importPrefix, overrideQuestionLock);
		}

		public override void Run(LongTermOperationFeedbackDelegate feedback)
		{
			// This path creates a fresh DataLayerDb and then reports completion at 100 with the
			// boolean import result as payload.
			bool result = Run(new DataLayers.DataLayerDb(), feedback);

			if (feedback != null)
				feedback(this, true, 100, null, result);
		}

		public bool Run(Veldabex.BizObjects.Tas.DataLayers.DataLayerDb dataLayer, LongTermOperationFeedbackDelegate OnProgress)
		{
			return _importer.ApplyImportedToDatalayer(dataLayer, OnProgress);
		}
	}
}
