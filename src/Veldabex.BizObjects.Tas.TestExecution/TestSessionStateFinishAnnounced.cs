// Test Session States

namespace Veldabex.BizObjects.Tas.TestExecution 
{
	using System;
///
/// TestSessionStateFinishAnnounced
/// State that prevents that start command can be executed.
///
	public class TestSessionStateFinishAnnounced : TestSessionState, IDisposable
	{

		#region ctor
		public TestSessionStateFinishAnnounced(TestSessionContext context)
			: base(context)
		{
		}

		/// <summary>
		/// Holds no resources, so Dispose has nothing to release.
		/// </summary>
		public void Dispose()
		{
		}
		#endregion

		#region properties

		public override EState StateType
		{
			get { return EState.FinishAnnounced; }
		}

		#endregion

        #region overrides

        public override bool OnEnter()
        {
			// Entry has no condition of its own: it always returns true and sets nothing up.
			return true;
		}

		///
		/// OnLeave (Overridden from TestSessionState)
		///
		public override void OnLeave ()
        {
		}

        #endregion

	}
}
