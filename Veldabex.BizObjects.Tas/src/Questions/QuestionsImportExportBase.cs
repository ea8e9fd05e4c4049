/*
 * Provides shared state and helpers for question import and export: XML element and attribute
 * names, the transfer mode, the user and mandator identity, and an error message slot. The static
 * readers let a caller walk an XmlReader node by node. They return false instead of throwing when
 * the current node does not match what was asked for. ReduceServerLoad is meant to be called
 * repeatedly inside long loops so that they pause now and then. IdPair links an item id to its
 * creation id and a per-item transfer mode, and two linear lookups search lists of these pairs.
 */
using System;
using System.Collections.Generic;

using System.Xml;
using System.Xml.Serialization;
using Veldabex.BizObjects.Tas.DataLayers;
using Veldabex.BizObjects.Tas.Categories;

namespace Veldabex.BizObjects.Tas.Questions
{
	#region Class QuestionsImportExportBase
	[Serializable]
	public class QuestionsImportExportBase
	{
		protected static readonly string XMLATTR_XMLNS_NAME = "xsi";
		protected static readonly string XMLATTR_XMLNS_PREFIX = "xmlns";
		protected static readonly string XMLATTR_XMLNS_VALUE = "http://www.w3.org/2001/XMLSchema-instance";
		protected static readonly string XMLATTR_SCHEMALOC_NAME = "noNamespaceLocation";
		protected static readonly string XMLATTR_SCHEMALOC_PREFIX = "xsi";
		protected static readonly string XMLATTR_SCHEMALOC_VALUE = "Veldabex.xsd";

		protected static readonly string XMLELEM_VELDABEX_NAME = "Veldabex";
		protected static readonly string XMLATTR_VELDABEX_APPVERSION_VALUE = "5.0";
		protected static readonly string XMLATTR_VELDABEX_FILEVERSION_NAME = "fileversion";
		protected static readonly int XMLATTR_VELDABEX_FILEVERSION_VALUE = 2;

		protected static readonly string XMLELEM_SYNC_NAME = "Synchronisation";

		protected static readonly string XMLELEM_TASKS_NAME = "Tasks";
		protected static readonly string XMLATTR_TASK_ID_NAME = "id";
		protected static readonly string XMLATTR_TASK_CREATIONID_NAME = "creation_id";
		protected static readonly string XMLATTR_TASK_SYNCTYPE_NAME = "sync_type";

		protected static readonly string XMLELEM_PACKAGE_NAME = "Package";
		protected static readonly string XMLATTR_PACKAGE_ID_NAME = "id";
		protected static readonly string XMLATTR_PACKAGE_CREATIONDATE_NAME = "creationDate";
		protected static readonly string XMLATTR_PACKAGE_USER_NAME = "user";
		protected static readonly string XMLATTR_PACKAGE_NAME_NAME = "name";

		protected static readonly string XMLELEM_TASK_QUESTION_NAME = "TaskSyncTasQuestion";
		protected static readonly string XMLELEM_TASK_QUESTIONCATEGORY_NAME = "TaskSyncTasQuestionCategory";

		protected static readonly string XMLELEM_DATA_NAME = "Data";

		protected static readonly string XMLELEM_QUESTIONCATEGORIES_NAME = "TasQuestionCategories";
		protected static readonly string XMLELEM_QUESTIONS_NAME = "TasQuestions";
		protected static readonly string XMLELEM_FLATCATEGORIES_NAME = "TasFlatCategories";

		protected static readonly string XMLELEM_STRUCTURE_NAME = "Structure";

		// ensure server is not under full load disturbing timly dependent generator
		private const int TIME_BETWEEN_PAUSE_MSEC = 200;
		/// <summary>
		/// Together with the interval above, this gives a 100 ms sleep at most once per 200 ms of
		/// work.
		/// </summary>
		private const int TIME_PAUSE_LENGTH_MSEC = 100;
		/// <summary>
		/// Zero means no timing has started yet, so the first call to ReduceServerLoad only records
		/// the clock.
		/// </summary>
		private int _lastTickCount = 0;

		protected int _userId = 0;

		#region Types
		[Serializable]
		public enum ETransferType
		{
			Append,
			/// <summary>
			/// NewId shares Append's underlying value, so the two cannot be told apart at runtime,
			/// and IsCopy is true for either.
			/// </summary>
			NewId = Append,
			Replace,
			Skip,
			ByTimestamp
		}

		[Serializable]
		public class IdPair
		{
			public Guid Id = System.Guid.Empty;
			public Guid CreationId = System.Guid.Empty;

			public ETransferType SyncType = ETransferType.Skip;

			public IdPair(Guid id, Guid creationId, ETransferType syncType)
			{
				Id = id;
				CreationId = creationId;
				SyncType = syncType;
			}

			/// <summary>
			/// Scans in list order and returns the first match, so with duplicate ids the earliest
			/// entry wins; it returns null when nothing matches.
			/// </summary>
			public static IdPair FindById(List<IdPair> list, Guid id)
			{
				foreach (IdPair id2 in list)
				{
					if (id2.Id == id)
						return id2;
				}
				return null;
			}

			public static IdPair FindByCreationId(List<IdPair> list, Guid creationId)
			{
				foreach (IdPair id2 in list)
				{
					if (id2.CreationId == creationId)
						return id2;
				}
				return null;
			}
		}
		#endregion
		#region Const
		/// <summary>
		/// Replace is the default, so a new instance reports IsSync true until TransferType is
		/// changed.
		/// </summary>
		protected ETransferType _transferType = ETransferType.Replace;
		public ETransferType TransferType
		{
			get { return _transferType; }
			set { _transferType = value; }
		}

		protected string _errorMsg = string.Empty;
		public string LastErrorMessage
		{
			get { return _errorMsg; }
		}

		protected Guid _mandatorId = System.Guid.Empty;
		protected string _userName = string.Empty;
		#endregion

		#region Methods
		public QuestionsImportExportBase(Guid mandatorId, int userId, string userName)
		{
			_mandatorId = mandatorId;
			_userId = userId;
			_userName = userName;
		}

		public bool IsCopy()
		{
			return _transferType == ETransferType.Append;
		}

		public bool IsSync()
		{
			return _transferType == ETransferType.Replace;
		}

		protected void ReduceServerLoad()
		{
			if (_lastTickCount == 0)
			{
				_lastTickCount = System.Environment.TickCount;
				return;
			}

			// Calls within 200 ms of the last pause return at once. For example, last 1000 and now
			// 1250 gives 250 > 200, so it sleeps and then stores the tick read after sleeping, so
			// work time is measured from the end of the pause.
			int t = System.Environment.TickCount;
			if (t - _lastTickCount > TIME_BETWEEN_PAUSE_MSEC)
			{
				System.Threading.Thread.Sleep(TIME_PAUSE_LENGTH_MSEC);
				_lastTickCount = System.Environment.TickCount;
				return;
			}

			// A negative difference means TickCount wrapped around, so the clock restarts from the
			// current tick without pausing.
			if ((t - _lastTickCount) < 0) // overflow occured, restart counter from now
			{
				_lastTickCount = t;
			}
		}

		/// <summary>
		/// checks for name and content criteria for start element
		/// </summary>
		protected static bool ReadStartElement(XmlReader reader, string name, bool hasChildren, bool doRead)
		{
			if (reader == null) { return false; }
			if (reader.Name != name) { return false; }
			if (!reader.IsStartElement()) { return false; }

			// hasChildren true requires a non-empty element and false requires a self-closing one;
			// for example <Data/> with hasChildren true returns false.
			if (reader.IsEmptyElement == hasChildren) { return false; }

			// With doRead the reader moves past the start tag onto its first child. Without it the
			// reader stays put, so attributes can still be read.
			if (doRead)
				reader.Read();

			return true;
		}

		/// <summary>
		/// checks for name criteria
		/// </summary>
		protected static bool ReadEndElement(XmlReader reader, string name)
		{
			if (reader == null) { return false; }
			if (reader.Name != name) { return false; }
			if (reader.NodeType != XmlNodeType.EndElement) { return false; }

			// On a match the reader always advances past the end tag, so the caller continues at
			// the following node.
			reader.Read();

			return true;
		}

		protected static bool ReadAttributeAsGuid(XmlReader reader, string name, out Guid result)
		{
			if (reader == null) { result = System.Guid.Empty; return false; }
			// A missing attribute yields null, and a malformed value fails Guid parsing. Both land
			// in the catch and give Guid.Empty with false.
			try
			{ result = new Guid(reader.GetAttribute(name)); return true; }
			catch
			{ result = System.Guid.Empty; return false; }
		}
		#endregion
	}
	#endregion
}
