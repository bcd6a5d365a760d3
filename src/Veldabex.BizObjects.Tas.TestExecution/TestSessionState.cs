/*
 * Abstract base for the states a running test session passes through. Each state holds the shared
 * context, reports its EState, and has enter and leave hooks. Create maps each EState value to its
 * concrete state class.
 */
using System.Web;

namespace Veldabex.BizObjects.Tas.TestExecution
{
  //-----------------------------------------------------------------------------
  public abstract class TestSessionState
  {
    public enum EState { Preparing, Executing, Paused, Finished, CorrectionView, UserFinishedPart, FinishAnnounced, GroupTestEnd };

    /// <summary>
    /// The context shared by all states. States switch to another state by calling its ChangeState.
    /// </summary>
    protected TestSessionContext _context = null;

    public abstract EState StateType { get; }

    /// <summary>
    /// Returns whether entering succeeded. Preparing, for example, returns false when it cannot
    /// create a required session.
    /// </summary>
    public abstract bool OnEnter();
    public abstract void OnLeave();
    
    public TestSessionState(TestSessionContext context)
    {
      _context = context;
    }

    //-------------------------------------------------------------------------
    public static TestSessionState Create(EState state, TestSessionContext context)
    {
      // Every enum member has a case. Only a value outside the enum, such as a cast integer,
      // reaches the null return.
      switch (state)
      {
        case EState.Preparing: return new TestSessionStatePreparing(context);
        case EState.Executing: return new TestSessionStateExecuting(context);
        case EState.Paused: return new TestSessionStatePaused(context);
        case EState.UserFinishedPart: return new TestSessionStateUserFinishedPart(context);
        case EState.Finished: return new TestSessionStateFinished(context);
        case EState.CorrectionView: return new TestSessionStateCorrectionView(context);
        case EState.FinishAnnounced: return new TestSessionStateFinishAnnounced(context);
        case EState.GroupTestEnd: return new TestSessionStateGroupTestEnd(context);
      }
      return null;
    }
  }
}
