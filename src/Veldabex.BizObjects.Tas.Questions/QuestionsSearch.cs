/*
 * Finds questions of the user's mandator that match a set of optional criteria, reporting progress
 * through a feedback delegate. Run first asks the data layer for IDs matching the scalar criteria.
 * It then narrows that list step by step: by up to three categories, by removing IDs found in the
 * deleted-questions category, and by the topic's subtree. Finally it loads each question to apply
 * the answer-text and permission checks until MaxResults questions are collected.
 * GetSettingsAsString turns the same criteria into a readable summary, and
 * GetQuestionParentCategory answers parent lookups from a map built once per instance.
 */
using System;
using System.Collections.Generic;
using System.Data;
using WELRODOR.Utils;
using Veldabex.BizObjects.Tas.DataLayers;
using Veldabex.BizObjects.Tas.Permissions;
using Veldabex.BizObjects.Tas.Categories;
using System.Text;
using System.Web;

namespace Veldabex.BizObjects.Tas.Questions
{
	public class QuestionsSearch : LongTermOperationBase
	{
		private AppUser _appUser;
		private AppUser _permissionUser;
		private DataLayerDb _dataLayer;
		private Mandator _mandator;
		/// <summary>
		/// Lazily filled by GetQuestionParentCategory and never refreshed afterwards, so later
		/// changes to the category tree are not seen by this instance.
		/// </summary>
		private Dictionary<Guid, QuestionCategory> _questionParentCategory;

		/// <summary>
		/// The criteria below use null, an empty string or -1 to mean that the criterion is not
		/// applied.
		/// </summary>
		public Guid? TopicID;
		public Guid? CategoryID1;
		public Guid? CategoryID2;
		public Guid? CategoryID3;
		public String QuestionNumber = "";
		public String QuestionName = "";
		public String QuestionAnswerText = "";
		/// <summary>
		/// 0 searches unlocked questions and 1 locked ones; any other value besides -1 is also
		/// passed on as locked.
		/// </summary>
		public int Locked = -1;
		public int Difficulty = -1;
		public int QuestionType = -1;
		public int LastModifierID = -1;
		public DateTime? LastModificationBegin;
		public DateTime? LastModificationEnd;
		public bool? PollOnly;
		/// <summary>
		/// Cap on the returned list; the permission loop stops as soon as it is reached.
		/// </summary>
		public int MaxResults = 100;

		public QuestionsSearch(AppUser appUser, DataLayerDb dataLayer)
		{
			_appUser = appUser;
			_dataLayer = dataLayer;
			_mandator = appUser.Mandator;
		}
		public AppUser PermissionUser
		{
			get { return _permissionUser; }
			set { _permissionUser = value; }
		}
		/// <summary>
		/// PollOnly and MaxResults are not part of this check, so a search restricted only by
		/// PollOnly still counts as searching all.
		/// </summary>
		public bool SearchAll
		{
			get
			{
				return ( ( TopicID == null ) &&
						 ( QuestionNumber == "" ) &&
						 ( QuestionName == "" ) &&
						 ( QuestionAnswerText == "" ) &&
						 ( Locked == -1 ) &&
						 ( CategoryID1 == null ) &&
						 ( CategoryID2 == null ) &&
						 ( CategoryID3 == null ) &&
						 ( Difficulty == -1 ) &&
						 ( QuestionType == -1 ) &&
						 ( LastModifierID == -1 ) &&
						 ( LastModificationBegin == null ) &&
						 ( LastModificationEnd == null ) );
			}
		}
		/// <summary>
		/// Each applied criterion adds a label and a value, joined by AppendSeparator. A category
		/// ID that no longer resolves adds nothing. A Locked or Difficulty value outside the known
		/// cases, or a modifier ID without a user row, adds the label with an empty value.
		/// </summary>
		public String GetSettingsAsString()
		{
			if( this.SearchAll ) { return _appUser.ResourceString("AdminTestQuestionAssignmentEdit.AllQuestions"); }
			StringBuilder sb = new StringBuilder();
			QuestionCategory theCategory;
			if( TopicID != null )
			{
				theCategory = _dataLayer.GetSingleQuestionCategory((Guid)TopicID);
				if( theCategory != null )
				{
					AppendSeparator(ref sb);
					sb.Append(_appUser.ResourceStringWithSeparator("AdminQuestionsSearch.Topic"));
					sb.Append(theCategory.Name.GetText(_appUser.LanguageId, true));
				}
			}
			if( QuestionNumber != "" )
			{
				AppendSeparator(ref sb);
				sb.Append(_appUser.ResourceStringWithSeparator("AdminQuestionsSearch.QuestionNumber"));
				sb.Append(QuestionNumber);
			}
			if( QuestionName != "" )
			{
				AppendSeparator(ref sb);
				sb.Append(_appUser.ResourceStringWithSeparator("AdminQuestionsSearch.QuestionName"));
				sb.Append(QuestionName);
			}
			if( QuestionAnswerText != "" )
			{
				AppendSeparator(ref sb);
				sb.Append(_appUser.ResourceStringWithSeparator("AdminQuestionsSearch.QuestionAnswerText"));
				sb.Append(QuestionAnswerText);
			}
			if( Locked != -1 )
			{
				AppendSeparator(ref sb);
				sb.Append(_appUser.ResourceStringWithSeparator("AdminQuestionsSearch.Locked"));
				switch( Locked )
				{
					case 0:
						sb.Append(_appUser.ResourceString("AdminQuestionsSearch.LockedNotLocked"));
						break;
					case 1:
						sb.Append(_appUser.ResourceString("AdminQuestionsSearch.LockedLocked"));
						break;
				}
			}
			if( CategoryID1 != null )
			{
				theCategory = _dataLayer.GetSingleQuestionCategory((Guid)CategoryID1);
				if( theCategory != null )
				{
					AppendSeparator(ref sb);
					sb.Append(_appUser.ResourceStringWithSeparator("AdminQuestionsSearch.Catgegories"));
					sb.Append(theCategory.Name.GetText(_appUser.LanguageId, true));
				}
			}
			if( CategoryID2 != null )
			{
				theCategory = _dataLayer.GetSingleQuestionCategory((Guid)CategoryID2);
				if( theCategory != null )
				{
					AppendSeparator(ref sb);
					sb.Append(_appUser.ResourceStringWithSeparator("AdminQuestionsSearch.Catgegories"));
					sb.Append(theCategory.Name.GetText(_appUser.LanguageId, true));
				}
			}
			if( CategoryID3 != null )
			{
				theCategory = _dataLayer.GetSingleQuestionCategory((Guid)CategoryID3);
				if( theCategory != null )
				{
					AppendSeparator(ref sb);
					sb.Append(_appUser.ResourceStringWithSeparator("AdminQuestionsSearch.Catgegories"));
					sb.Append(theCategory.Name.GetText(_appUser.LanguageId, true));
				}
			}
			if( Difficulty != -1 )
			{
				AppendSeparator(ref sb);
				sb.Append(_appUser.ResourceStringWithSeparator("AdminQuestionsSearch.Difficulty"));
				switch( Difficulty )
				{
					case (int)Question.QuestionDifficulty.Easy:
						sb.Append(_appUser.ResourceString("AdminQuestionGeneralSettings.DifficultyEasy"));
						break;
					case (int)Question.QuestionDifficulty.Medium:
						sb.Append(_appUser.ResourceString("AdminQuestionGeneralSettings.DifficultyMedium"));
						break;
					case (int)Question.QuestionDifficulty.Hard:
						sb.Append(_appUser.ResourceString("AdminQuestionGeneralSettings.DifficultyHard"));
						break;
				}
			}
			if( QuestionType != -1 )
			{
				AppendSeparator(ref sb);
				sb.Append(_appUser.ResourceStringWithSeparator("AdminQuestionsSearch.QuestionType"));
				sb.Append(Question.GetTypeName((Question.QuestionType)QuestionType, _appUser));
			}
			if( LastModifierID != -1 )
			{
				AppendSeparator(ref sb);
				sb.Append(_appUser.ResourceStringWithSeparator("AdminQuestionsSearch.LastModifier"));
				DataRow modifierRow = BOUser.SelectByID(LastModifierID);
				if( modifierRow != null ) { sb.Append(modifierRow["lastname"].ToString()); }
			}
			if( LastModificationBegin != null )
			{
				AppendSeparator(ref sb);
				sb.Append(_appUser.ResourceStringWithSeparator("AdminQuestionsSearchResult.LastModificationBegin"));
				sb.Append(LastModificationBegin.ToString());
			}
			if( LastModificationEnd != null )
			{
				AppendSeparator(ref sb);
				sb.Append(_appUser.ResourceStringWithSeparator("AdminQuestionsSearchResult.LastModificationEnd"));
				sb.Append(LastModificationEnd.ToString());
			}
			return sb.ToString();
		}
		/// <summary>
		/// Searches on behalf of whatever PermissionUser holds, skipping the permission check if it
		/// is null, then reports completion at 100 with the result list as payload.
		/// </summary>
		public override void Run(LongTermOperationFeedbackDelegate feedback)
		{
			List<Question> result = this.Run(_permissionUser, feedback);
			if( feedback != null ) { feedback.Invoke( this, true, 100, null, result ); }
		}
		/// <summary>
		/// A new phase is announced with a colon-prefixed resource key and the percentage reset to
		/// 0; the calls in between carry only a percentage.
		/// </summary>
		public List<Question> Run(AppUser appUser, LongTermOperationFeedbackDelegate OnProgress)
		{
			_permissionUser = appUser;
			List<Question> result = new List<Question>();
			if( OnProgress != null ) { OnProgress.Invoke( this, false, 0, ":AdminQuestionsSearchTask.LoadQuestionsFromDB", null ); }
			// Unused scalar criteria go to the data layer as nulls; the question number has its
			// spaces removed first, so "12 34" reaches CommonHelper.GetInt as "1234".
			List<Guid> qIds = _dataLayer.SearchQuestions( _mandator.Id,
														  _appUser.LanguageId,
														  QuestionName == null || QuestionName == "" ? null : QuestionName,
														  QuestionNumber != null && QuestionNumber != "" ? CommonHelper.GetInt(QuestionNumber.Replace(" ", "")) : null,
														  Locked != -1 ? Locked == 0 ? false : true : null,
														  Difficulty != -1 ? (Question.QuestionDifficulty?)Difficulty : null,
														  QuestionType != -1 ? (Question.QuestionType?)QuestionType : null,
														  LastModifierID != -1 ? LastModifierID : null,
														  LastModificationBegin,
														  LastModificationEnd,
														  PollOnly);
			if( OnProgress != null ) { OnProgress.Invoke( this, false, 50, null, null ); }
			// Each category filter keeps only IDs also listed directly in that category, so
			// several filters combine as an intersection. A category that cannot be loaded leaves
			// the list as it was, but one with no questions empties it. Progress is the share of
			// IDs checked, e.g. the 3rd of 4 gives 75.
			if( CategoryID1 != null )
			{
				QuestionCategory category = _dataLayer.GetSingleQuestionCategory((Guid)CategoryID1);
				if( category != null )
				{
					List<Guid> prevQs = qIds;
					qIds = new List<Guid>();
					if( category.QuestionIds.Count > 0 )
					{
						if( OnProgress != null ) { OnProgress.Invoke( this, false, 0, ":AdminQuestionsSearchTask.CheckCategories", null ); }
						int idx = 0;
						foreach( Guid qId in prevQs )
						{
							if( OnProgress != null ) { OnProgress.Invoke( this, false, ( ++idx * 100 ) / prevQs.Count, null, null ); }
							if( category.QuestionIds.Contains(qId) ) { qIds.Add(qId); }
						}
					}
				}
			}
			// Same narrowing as for CategoryID1, applied to the list that filter left.
			if( CategoryID2 != null )
			{
				QuestionCategory category = _dataLayer.GetSingleQuestionCategory((Guid)CategoryID2);
				if( category != null )
				{
					List<Guid> prevQs = qIds;
					qIds = new List<Guid>();
					if( category.QuestionIds.Count > 0 )
					{
						if( OnProgress != null ) { OnProgress.Invoke( this, false, 0, ":AdminQuestionsSearchTask.CheckCategories", null ); }
						int idx = 0;
						foreach( Guid qId in prevQs )
						{
							if( OnProgress != null ) { OnProgress.Invoke( this, false, ( ++idx * 100 ) / prevQs.Count, null, null ); }
							if( category.QuestionIds.Contains(qId) ) { qIds.Add(qId); }
						}
					}
				}
			}
			// Same narrowing again for the third category.
			if( CategoryID3 != null )
			{
				QuestionCategory category = _dataLayer.GetSingleQuestionCategory((Guid)CategoryID3);
				if( category != null )
				{
					List<Guid> prevQs = qIds;
					qIds = new List<Guid>();
					if( category.QuestionIds.Count > 0 )
					{
						if( OnProgress != null ) { OnProgress.Invoke( this, false, 0, ":AdminQuestionsSearchTask.CheckCategories", null ); }
						int idx = 0;
						foreach( Guid qId in prevQs )
						{
							if( OnProgress != null ) { OnProgress.Invoke( this, false, ( ++idx * 100 ) / prevQs.Count, null, null ); }
							if( category.QuestionIds.Contains(qId) ) { qIds.Add(qId); }
						}
					}
				}
			}
			// filter for qElems in questions that somehow may be in recycling
			QuestionCategory recycle = _dataLayer.GetSpecialQuestionCategory( _mandator.Id,
			                                                         QuestionCategory.QuestionCategorySpecialPurpose.DeletedQuestions,
			                                                         _appUser.UserId );
			// Skipped entirely when the recycle category is missing or empty; otherwise any ID
			// listed directly in it is dropped.
			if( ( recycle != null ) && ( recycle.QuestionIds.Count > 0 ) )
			{
				List<Guid> prevQs = qIds;
				qIds = new List<Guid>();
				if( OnProgress != null ) { OnProgress.Invoke(this, false, 0, ":AdminQuestionsSearchTask.CleanupQuestions", null); }
				int idx = 0;
				foreach( Guid qId in prevQs )
				{
					if( OnProgress != null ) { OnProgress.Invoke( this, false, (++idx*100)/prevQs.Count, null, null ); }
					if( !recycle.QuestionIds.Contains(qId) ) { qIds.Add(qId); }
				}
			}
			// filter topic id
			if( TopicID != null )
			{
				// Topic matching uses every question in the topic and all its descendants,
				// collected recursively. An unknown topic leaves the list unchanged, and a topic
				// subtree without questions empties it.
				QuestionCategory topicCat = _dataLayer.GetQuestionCategory( (Guid)TopicID, new SerializeOptions() );
				if( topicCat != null )
				{
					List<Guid> questionIds = new List<Guid>();
					CollectQuestionIds(topicCat, ref questionIds);
					List<Guid> prevQs = qIds;
					qIds = new List<Guid>();
					if( questionIds.Count > 0 )
					{
						if( OnProgress != null ) { OnProgress.Invoke( this, false, 0, ":AdminQuestionsSearchTask.CheckTopics", null ); }
						int idx = 0;
						foreach( Guid qId in prevQs )
						{
							if( OnProgress != null ) { OnProgress.Invoke( this, false, ( ++idx * 100 ) / prevQs.Count, null, null ); }
							if( questionIds.Contains(qId) ) { qIds.Add(qId); }
						}
					}
				}
			}
			bool permissionCheckNeeded = false;
			// No user means no permission check; users for whom BORole.IsAdminOrPlattformAdmin
			// holds skip it as well.
			if( _permissionUser != null ) { permissionCheckNeeded = !BORole.IsAdminOrPlattformAdmin(_permissionUser.UserId, _permissionUser.MandantId); }
			int totalCnt = qIds.Count;
			if( OnProgress != null ) { OnProgress.Invoke( this, false, 0, ":AdminQuestionsSearchTask.CheckQuestionPermissions", null ); }
			int cnt = 0;
			foreach( Guid qId in qIds )
			{
				// Progress is whichever is further along, the share of IDs scanned or the share of
				// MaxResults already found; e.g. 40 of 200 scanned (20) with 50 of 100 found (50)
				// reports 50.
				int prog1 = ( ( ++cnt ) * 100 ) / totalCnt;
				int prog2 = ( result.Count * 100 ) / MaxResults;
				int prog = Math.Max(prog1, prog2);
				if( OnProgress != null ) { OnProgress.Invoke( this, false, prog, null, null ); }
				Question q = _dataLayer.GetQuestion( qId, new SerializeOptions() );
				// IDs whose question cannot be loaded are skipped without affecting the result
				// count.
				if( q != null )
				{
					if( QuestionAnswerText != "" )
					{
						// The text is split on single spaces, and QueryQuestion must find the
						// words before the permission check runs.
						string[] words = QuestionAnswerText.Split(' ');
						if( !QueryQuestion(q, words) ) { continue; }
					}
					if( !permissionCheckNeeded ||
					    new Permissions.Permissions(_dataLayer, q).IsUserPermitted(_permissionUser.UserId, _permissionUser.MandantId, true, false) )
					{
						result.Add(q);
						if( result.Count >= MaxResults ) { break; }
					}
				}
			}
			return result;
		}
		/// <summary>
		/// On the first call, builds a map from question ID to the category that lists it by
		/// walking the question tree and then the deleted-questions category. Later entries
		/// overwrite earlier ones, so a question listed in both maps to its recycle category. IDs
		/// in neither tree give null.
		/// </summary>
		public QuestionCategory GetQuestionParentCategory(Guid qid)
		{
			if( _questionParentCategory == null )
			{
				_questionParentCategory = new Dictionary<Guid, QuestionCategory>();
				QuestionCategory root = _dataLayer.GetSpecialQuestionCategory( _mandator.Id,
															  QuestionCategory.QuestionCategorySpecialPurpose.QuestionTree,
															  _appUser.UserId );
				if( root != null ) { FillQuestion2ParentCategoryDictionary(root, ref _questionParentCategory); }
				QuestionCategory recycle = _dataLayer.GetSpecialQuestionCategory( _mandator.Id,
															  QuestionCategory.QuestionCategorySpecialPurpose.DeletedQuestions,
															  _appUser.UserId );
				if( recycle != null ) { FillQuestion2ParentCategoryDictionary(recycle, ref _questionParentCategory); }
			}
			if( _questionParentCategory == null ) { return null; }
			if( !_questionParentCategory.ContainsKey(qid) ) { return null; }
			return _questionParentCategory[qid];
		}

		/// <summary>
		/// Depth-first: a category's own IDs come before its children's, and an ID listed in
		/// several categories is added once for each.
		/// </summary>
		private static void CollectQuestionIds(QuestionCategory cat, ref List<Guid> questionIds)
		{
			if( cat == null ) { return; }
			if( questionIds == null ) { return; }
			foreach( Guid id in cat.QuestionIds ) { questionIds.Add(id); }
			foreach( QuestionCategory child in cat.Children ) { CollectQuestionIds(child, ref questionIds); }
		}
		/// <summary>
		/// Children are visited after their parent, so an ID listed in both a category and its
		/// descendant ends up mapped to the descendant.
		/// </summary>
		private static void FillQuestion2ParentCategoryDictionary(QuestionCategory cat, ref Dictionary<Guid, QuestionCategory> dict)
		{
			if( cat == null ) { return; }
			if( dict == null ) { return; }
			foreach( Guid id in cat.QuestionIds ) { dict[id] = cat; }
			foreach( QuestionCategory child in cat.Children ) { FillQuestion2ParentCategoryDictionary(child, ref dict); }
		}
		/// <summary>
		/// Adds ", " only once something has been written, so the summary never starts with a
		/// separator.
		/// </summary>
		private void AppendSeparator(ref StringBuilder s)
		{
			if( s.Length > 0 ) { s.Append(", "); }
		}
		/// <summary>
		/// Returns true as soon as one element matches. Nested questions are searched recursively.
		/// Other elements are checked first by all their texts in the user's language, then, for
		/// choice parts, by the first text of each answer. Texts are HTML-decoded before matching.
		/// </summary>
		private bool QueryQuestion(Question q, string[] words)
		{
			foreach( QuestionElement qe in q.QuestionElements )
			{
				if( qe is Question )
				{
					if( QueryQuestion((Question)qe, words) ) { return true; }
					continue;
				}
				// check for text
				string text = MultilingualText.GetAllTexts(qe.LayoutableElements, _appUser.LanguageId);
				text = HttpUtility.HtmlDecode(text);
				bool wordsFound = false;
				if( ( text != null ) && ( text != "" ) )
				{
					int idx = 0;
					wordsFound = true;
					// Words must occur in the given order, case-insensitively under the current
					// culture; each search starts at the previous match, so "red car" matches "a
					// red car" but not "car, red".
					for( int i=0; i<words.Length; ++i )
					{
						idx = text.IndexOf(words[i], idx, StringComparison.CurrentCultureIgnoreCase);
						if( idx < 0 ) { wordsFound = false; break; }
					}
				}
				if( wordsFound ) { return true; }
				// check for "answer" part
				bool answerMatched = false;
				if( qe is QuestionPartChoice )
				{
					foreach( AnswerPartChoice app in ((QuestionPartChoice)qe).AnswerParts )
					{
						string answerText = MultilingualText.GetFirstText(app.LayoutableElements, _appUser.LanguageId);
						answerText = HttpUtility.HtmlDecode(answerText);
						if( ( answerText != null ) && ( answerText != "" ) )
						{
							int idx = 0;
							bool answerTextMatched = true;
							for( int i=0; i<words.Length; ++i )
							{
								idx = answerText.IndexOf(words[i], idx, StringComparison.CurrentCultureIgnoreCase);
								if( idx < 0 ) { answerTextMatched = false; break; }
							}
							if( answerTextMatched ) { answerMatched = true; }
						}
					}
				}
				// At this point only an answer match can succeed, since a text match has already
				// returned.
				if( wordsFound || answerMatched ) { return true; }
			}
			return false;
		}
		/// <summary>
		/// Walks up the parent chain, using a loaded Parent where present and otherwise fetching
		/// the parent by ParentId. Reports whether the given ID is the item itself or any ancestor,
		/// and ends with false once no category is found.
		/// </summary>
		private bool HasInPath(QuestionCategory item, Guid searchItemId)
		{
			if( item == null ) { return false; }
			if( item.Id == searchItemId ) { return true; }
			if( item.ParentId == searchItemId ) { return true; }
			if( item.Parent == null ) { return HasInPath(_dataLayer.GetSingleQuestionCategory(item.ParentId), searchItemId); }
			else { return HasInPath(item.Parent, searchItemId); }
		}
	}
}
