/*
 * Keeps a test session's overview mode, correction-view flag and per-question notes in a web
 * session store, so they survive between requests. Each key is the test session id or the question
 * id as a string plus a fixed suffix. The getters fall back to the base class when there is no
 * session id or no bool is stored. The setters write both to the store and to the base.
 */
using System;
using WELRODOR.Utils;
using System.Web;
using Veldabex.DataAccess;
using Veldabex.BizObjects;
using Veldabex.BizObjects.Tas.Tests;
using Veldabex.BizObjects.Tas;
using Veldabex.BizObjects.Tas.DataLayers;

namespace Veldabex.BizObjects.Tas.TestExecution
{
	/// <summary>
	/// TestSessionContextWeb is a TestSessionContext for the web.
	/// It uses a SessionManager for session based storage.
	/// </summary>
	public class TestSessionContextWeb : TestSessionContext
	{
		/// <summary>
		/// Suffixes appended to an id to form store keys. Overview mode and correction view use the
		/// test session id; notes are keyed by the question id alone, without the test session id.
		/// </summary>
		private const string PARAM_OVERVIEW_MODE = "_overviewMode";
		private const string PARAM_NOTES = "_notes";
		private const string PARAM_CORRECTION_VIEW = "_correctionView";
		private const string PARAM_NAVIGATION_LANGUAGE_ID = "_navigationLanguageId";


		private SessionManagerBase _sessionManager;
		public SessionManagerBase SessionManager
		{
			get { return _sessionManager; }
		}
		public TestSessionContextWeb(AppUser appUser, SessionManagerBase sessionManager, DataLayer dl, Guid testId, Guid moduleId, Guid eduOfferId, Guid trainerId, Guid trainingId, bool autoCreateTestSession) : base(dl, appUser.UserId, testId, moduleId, eduOfferId, trainerId, trainingId, false, autoCreateTestSession)
		{
			_appUser = appUser;
			_sessionManager = sessionManager;
		}
		/// <summary>
		/// When an existing session with a positive navigation language is loaded, that language is
		/// copied into the store under the session id key.
		/// </summary>
		public TestSessionContextWeb(AppUser appUser, SessionManagerBase sessionManager, DataLayer dl, Guid testSessionId) : base(dl, testSessionId, false, false)
		{
			_appUser = appUser;
			_sessionManager = sessionManager;
			if (TestSessionId != Guid.Empty && TestSession != null && TestSession.NavigationLanguageId > 0)
			{
				_sessionManager[TestSessionId.ToString() + PARAM_NAVIGATION_LANGUAGE_ID] = TestSession.NavigationLanguageId;
			}
		}
		public override bool OverviewMode
		{
			get
			{
				// Without a session id there is no key to look up, so the base value is used.
				if (TestSessionId == Guid.Empty)
				{
					return base.OverviewMode;
				}
				object value = _sessionManager[TestSessionId.ToString() + PARAM_OVERVIEW_MODE];
				// A missing or non-bool entry, such as one read before the first set, falls back
				// to the base value.
				if (value == null || !(value is bool))
				{
					return base.OverviewMode;
				}
				else
				{
					return (bool)value;
				}
			}
			set
			{
				// The store is written only when a session id exists, but the base value is set in
				// every case, so a later get without a stored entry still sees it.
				if (TestSessionId != Guid.Empty)
				{
					_sessionManager[TestSessionId.ToString() + PARAM_OVERVIEW_MODE] = value;
				}
				base.OverviewMode = value;
			}
		}
		public override bool CorrectionView
		{
			get
			{
				if (TestSessionId == Guid.Empty)
				{
					return base.CorrectionView;
				}
				object value = _sessionManager[TestSessionId.ToString() + PARAM_CORRECTION_VIEW];
				if (value == null || !(value is bool))
				{
					return base.CorrectionView;
				}
				else
				{
					return (bool)value;
				}
			}
			set
			{
				if (TestSessionId != Guid.Empty)
				{
					_sessionManager[TestSessionId.ToString() + PARAM_CORRECTION_VIEW] = value;
				}
				base.CorrectionView = value;
			}
		}

		public override string GetQuestionNotes(Guid tsqId)
		{
			// Returns null when no notes were stored; any stored object is turned into text with
			// ToString.
			object value = _sessionManager[tsqId.ToString() + PARAM_NOTES];
			if (value == null)
			{
				return null;
			}
			return value.ToString();
		}
		public override void SetQuestionNotes(Guid tsqId, string notes)
		{
			_sessionManager[tsqId.ToString() + PARAM_NOTES] = notes;
		}
		/// <summary>
		/// The web context receives its AppUser through the constructor, so this override does
		/// nothing.
		/// </summary>
		public override void CreateAppUser(Test test)
		{

		}
	}
}
