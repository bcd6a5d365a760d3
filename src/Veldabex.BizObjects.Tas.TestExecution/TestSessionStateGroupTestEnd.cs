// Test Session States

namespace Veldabex.BizObjects.Tas.TestExecution
{
	using System;
	///
	/// TestSessionStateGroupTestEnd
	/// The user has reached the end of a group test.
	/// 
	public class TestSessionStateGroupTestEnd : TestSessionState, IDisposable
	{

		#region ctor

		public TestSessionStateGroupTestEnd(TestSessionContext context)
			: base(context)
		{
		}

        public void Dispose()
        {
		}
		#endregion

		#region properties

		public override EState StateType
		{
			get { return EState.GroupTestEnd; }
		}

        #endregion

        #region overrides

        /// <summary>
        /// OnEnter (Overridden from TestSessionState)
        /// </summary>
        /// <returns></returns>
        public override bool OnEnter()
		{
			// Entry always succeeds and does no setup.
			return true;
		}

		public override void OnLeave()
		{
		}

        #endregion

        /// <summary>
        /// The student wants to return from page for a group test.
        /// </summary>
        /// <remarks>Set TestSessionState back to Executing to change the users
        /// access to the test until the session is closed - otherwise the session times out.</remarks>
        public void BackFromGroupTestEndPage()
        {
			// This is the only way out of this state shown here. It hands control back to the
			// context, which switches to Executing, and this state does no cleanup of its own
			// first.
			_context.ChangeState(EState.Executing);
		}
	}
}
