/*
 * Runs a QuestionsImport as a long-term operation, building the importer from the constructor
 * arguments and applying its imported data to a data layer when run.
 */
using Veldabex.BizObjects.Tas.DataLayers;
using WELRODOR.Utils;
using System;

namespace Veldabex.BizObjects.Tas.Questions
{
	public class QuestionsImportProgress : LongTermOperationBase
	{
		private QuestionsImport _importer;

		public QuestionsImport Importer
		{
			get { return _importer; }
			set { _importer = value; }
		}

		public QuestionsImportProgress( Guid mandatorId,
										int userId,
										String userName,
										int languageId,
										String importPrefix,
										bool overrideQuestionLock )
		{
			_importer = new QuestionsImport(mandatorId, userId, userName, languageId, importPrefix, overrideQuestionLock);
		}
		/// <summary>
		/// Uses a new DataLayerDb, then reports completion at 100 with the importer's bool result
		/// as the final payload.
		/// </summary>
		public override void Run(LongTermOperationFeedbackDelegate feedback)
		{
			bool result = this.Run(new DataLayerDb(), feedback);
			if( feedback != null ) { feedback.Invoke( this, true, 100, null, result ); }
		}
		public bool Run(DataLayerDb dataLayer, LongTermOperationFeedbackDelegate OnProgress)
		{
			return _importer.ApplyImportedToDatalayer(dataLayer, OnProgress);
		}
	}
}
