/*
 * Holds the shared state and helpers for question import and export: the transfer mode, the
 * mandator and user the transfer runs for, a last error message, and the element and attribute
 * names of the XML format. The protected static reader helpers check the current node of an
 * XmlReader before consuming it, returning false and leaving the reader in place on any mismatch.
 * Called repeatedly in a long loop, ReduceServerLoad breaks CPU-heavy work up with short sleeps.
 */
using System;
using System.Collections.Generic;
using System.Xml;

namespace Veldabex.BizObjects.Tas.Questions
{
	[Serializable]
	public class QuestionsImportExportBase
	{
		public ETransferType TransferType
		{
			get { return _transferType; }
			set { _transferType = value; }
		}
		[Serializable]
		public enum ETransferType
		{
			Append,
			Replace,
			Skip,
			ByTimestamp,
			Create
		}
		/// <summary>
		/// Only needed for import
		/// </summary>
		[Serializable]
		public class IdPair
		{
			public Guid Id = Guid.Empty;
			public Guid CreationId = Guid.Empty;
			/// <summary>
			/// Defaults to Skip, though the only constructor overwrites all three fields.
			/// </summary>
			public ETransferType SyncType = ETransferType.Skip;
			public IdPair(Guid id, Guid creationId, ETransferType syncType)
			{
				this.Id = id;
				this.CreationId = creationId;
				this.SyncType = syncType;
			}
			/// <summary>
			/// Linear scan returning the first pair whose Id matches, or null when none does;
			/// FindByCreationId works the same way on CreationId.
			/// </summary>
			public static IdPair FindById(List<IdPair> list, Guid id)
			{
				foreach( IdPair i in list )
				{
					if( i.Id == id ) { return i; }
				}
				return null;
			}
			public static IdPair FindByCreationId(List<IdPair> list, Guid creationId)
			{
				foreach( IdPair i in list )
				{
					if( i.CreationId == creationId ) { return i; }
				}
				return null;
			}
		}

		public String LastErrorMessage { get { return _errorMsg; } }

		/* Constants */

		protected const String XMLATTR_XMLNS_NAME = "xsi";
		protected const String XMLATTR_XMLNS_PREFIX = "xmlns";
		protected const String XMLATTR_XMLNS_VALUE = "http://www.w3.org/2001/XMLSchema-instance";
		protected const String XMLATTR_SCHEMALOC_NAME = "noNamespaceLocation";
		protected const String XMLATTR_SCHEMALOC_PREFIX = "xsi";
		protected const String XMLATTR_SCHEMALOC_VALUE = "Veldabex.xsd";
		protected const String XMLELEM_VELDABEX_NAME = "Veldabex";
		protected const String XMLATTR_VELDABEX_APPVERSION_VALUE = "5.0";
		protected const String XMLATTR_VELDABEX_FILEVERSION_NAME = "fileversion";
		protected const int XMLATTR_VELDABEX_FILEVERSION_VALUE = 2;
		protected const String XMLELEM_SYNC_NAME = "Synchronisation";
		protected const String XMLELEM_TASKS_NAME = "Tasks";
		protected const String XMLATTR_ID_NAME = "id";
		protected const String XMLATTR_TASK_ID_NAME = "id";
		protected const String XMLATTR_TASK_CREATIONID_NAME = "creation_id";
		protected const String XMLATTR_TASK_SYNCTYPE_NAME = "sync_type";
		protected const String XMLELEM_PACKAGE_NAME = "Package";
		protected const String XMLATTR_PACKAGE_ID_NAME = "id";
		protected const String XMLATTR_PACKAGE_CREATIONDATE_NAME = "creationDate";
		protected const String XMLATTR_PACKAGE_USER_NAME = "user";
		protected const String XMLATTR_PACKAGE_NAME_NAME = "name";
		protected const String XMLELEM_TASK_QUESTION_NAME = "TaskSyncTasQuestion";
		protected const String XMLELEM_TASK_QUESTIONCATEGORY_NAME = "TaskSyncTasQuestionCategory";
		protected const String XMLELEM_DATA_NAME = "Data";
		protected const String XMLELEM_QUESTIONCATEGORIES_NAME = "TasQuestionCategories";
		protected const String XMLELEM_QUESTIONS_NAME = "TasQuestions";
		protected const String XMLELEM_FLATCATEGORIES_NAME = "TasFlatCategories";
		protected const String XMLELEM_STRUCTURE_NAME = "Structure";
		private const int TIME_BETWEEN_PAUSE_MSEC = 200;	// Pause after X msec of continuous cpu load
		private const int TIME_PAUSE_LENGTH_MSEC = 100;		// Pause duration to give the API slowdown opportunity

		/// <summary>
		/// Replace is the default, so IsSync is true for a new instance until TransferType is set.
		/// </summary>
		protected ETransferType _transferType = ETransferType.Replace;
		protected String _errorMsg = String.Empty;
		protected Guid _mandatorId = Guid.Empty;
		protected int _userId;
		protected String _userName = String.Empty;
		private int _lastTickCount = 0;

		public QuestionsImportExportBase(Guid mandatorId, int userId, String userName)
		{
			_mandatorId = mandatorId;
			_userId = userId;
			_userName = userName;
		}
		/// <summary>
		/// Only Append counts as a copy and only Replace as a sync; Skip, ByTimestamp and Create
		/// make both methods return false.
		/// </summary>
		public bool IsCopy()
		{
			return _transferType == ETransferType.Append;
		}
		public bool IsSync()
		{
			return _transferType == ETransferType.Replace;
		}
		/// <summary>
		/// Sleeps 100 ms once more than 200 ms have passed since the last pause or the first call.
		/// The first call only records the tick count, with 0 as the not-started marker; e.g. calls
		/// at ticks 1000, 1150 and 1250 sleep on the third one, then restart the interval from the
		/// tick read after waking.
		/// </summary>
		protected void ReduceServerLoad()
		{
			if( _lastTickCount == 0 )
			{
				_lastTickCount = Environment.TickCount;
				return;
			}
			int cTickCount = Environment.TickCount;
			if( cTickCount - _lastTickCount > TIME_BETWEEN_PAUSE_MSEC )
			{
				System.Threading.Thread.Sleep(TIME_PAUSE_LENGTH_MSEC);
				_lastTickCount = Environment.TickCount;
			}
			else if( cTickCount - _lastTickCount < 0 ) { _lastTickCount = cTickCount; } // tick count resetted
		}
		/// <summary>
		/// Checks that the reader sits on a start tag with the given name whose emptiness fits
		/// hasChildren: with hasChildren true an empty tag such as &lt;Data/&gt; is rejected, and
		/// with false only an empty tag is accepted. doRead moves past the start tag only on
		/// success.
		/// </summary>
		protected static bool ReadStartElement(XmlReader reader, String name, bool hasChildren, bool doRead)
		{
			if( reader == null ) { return false; }
			if( reader.Name != name ) { return false; }
			if( !reader.IsStartElement() ) { return false; }
			if( reader.IsEmptyElement == hasChildren ) { return false; }
			if( doRead ) { reader.Read(); }
			return true;
		}
		/// <summary>
		/// Consumes the end tag only when the reader is on the end tag of the given name, so a
		/// false return leaves the position unchanged.
		/// </summary>
		protected static bool ReadEndElement(XmlReader reader, String name)
		{
			if( reader == null ) { return false; }
			if( reader.Name != name ) { return false; }
			if( reader.NodeType != XmlNodeType.EndElement ) { return false; }
			reader.Read();
			return true;
		}
		/// <summary>
		/// A missing attribute gives a null string and a malformed one a format error; both land in
		/// the catch, so the caller gets false with Guid.Empty rather than an exception.
		/// </summary>
		protected static bool ReadAttributeAsGuid(XmlReader reader, String name, out Guid result)
		{
			if( reader == null ) { result = Guid.Empty; return false; }
			try
			{
				result = new Guid(reader.GetAttribute(name));
				return true;
			}
			catch
			{
				result = Guid.Empty;
				return false;
			}
		}
	}
}
