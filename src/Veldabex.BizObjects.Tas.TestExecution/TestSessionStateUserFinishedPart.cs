// Test Session States

namespace Veldabex.BizObjects.Tas.TestExecution 
{
	using System;
///
/// TestSessionStateUserFinishedPart
/// State that allows only suspend command.
///
	public class TestSessionStateUserFinishedPart : TestSessionState, IDisposable
	{
		#region ctor
		/// <summary>
		/// Adds no state of its own; the shared context is handed straight to the base class.
		/// </summary>
		public TestSessionStateUserFinishedPart(TestSessionContext context)
			: base(context)
		{
		}

        /// <summary>
        /// Empty, because the class holds no resources to release.
        /// </summary>
        public void Dispose()
        {
		}
		#endregion

		#region properties

		public override EState StateType
		{
			get { return EState.UserFinishedPart; }
		}

        #endregion

        #region overrides

        public override bool OnEnter()
        {
			// Returns true unconditionally, with no checks or side effects.
			return true;
		}

		/// <summary>
		/// Leaving this state needs no cleanup, so nothing happens here.
		/// </summary>
		public override void OnLeave ()
        {
		}

        #endregion
	}

}
