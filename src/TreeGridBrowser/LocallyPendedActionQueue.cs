using System;
using System.Collections.Generic;
using JetBrains.Annotations;
using JetBrains.Application.Threading;
using JetBrains.DataFlow;
using JetBrains.Threading;
using JetBrains.Util;
using JetBrains.Util.Threading.Tasks;
using JetBrains.Util.Logging;

namespace JetBrains.Platform.UIInteractive.Ide.TreeGridBrowser
{
  // Useful for custom scheduling of actions to be run under UI read lock
  // Must not be used for application-wide actions
  /// <summary>
  /// Runs queued UI actions in order, in one batch, inside the model read brackets.
  /// </summary>
  internal class LocallyPendedActionQueue
  {
    private readonly Lifetime myLifetime;
    private bool myPendedActionsExecutionDispatched;
    private readonly IShellLocks myShellLocks;
    private readonly Func<IDisposable> myModelReadactivityBrackets;

    public IPendedActionScheduler PendedActionScheduler { get; set; }

    private readonly Queue<Action> myPendedActions = new Queue<Action>();

    public LocallyPendedActionQueue([NotNull] Lifetime lifetime, [NotNull] IShellLocks shellLocks, [NotNull] Func<IDisposable> readBrackets)
    {
      myLifetime = lifetime;
      myShellLocks = shellLocks;
      myModelReadactivityBrackets = readBrackets;
    }

    public bool HasPendedActions
    {
      get { return !myPendedActions.IsEmpty(); }
    }

    [Guard(Rgc.Invariant)]
    public void Queue(Action action)
    {
      myPendedActions.Enqueue(action);
      // Only one pump is dispatched at a time; actions queued before it runs join the same batch.
      if (!myPendedActionsExecutionDispatched)
      {
        myPendedActionsExecutionDispatched = true;
        if (PendedActionScheduler != null)
        {
          PendedActionScheduler.Schedule(OnDelayedPump);
        }
        else
        {
          // Without a custom scheduler, the pump is posted through the reentrancy guard, which
          // gives Pump the guarded context it asserts.
          myShellLocks.ReentrancyGuard.Queue("TreeGridPresentableView.ExecutePendedActions", OnDelayedPump, TaskPriority.Normal);
        }
      }
    }

    [Guard(Rgc.Guarded)]
    public void Pump()
    {
      AssertGuarded();

      // Once the lifetime has ended, queued actions are not run and simply stay in the queue.
      if (myLifetime.IsTerminated)
      {
        // too late to execute pended actions, though they should not be added
        return;
      }

      if (myPendedActions.IsEmpty())
        return;

      using (myModelReadactivityBrackets())
      {
        // The loop drains until the queue is empty, so actions that enqueue more actions during
        // the pump run in this same batch.
        while (!myPendedActions.IsEmpty())
        {
          var action = myPendedActions.Dequeue();
          // An action that throws is logged and does not stop the ones after it.
          Logger.Catch(action);
        }
      }
    }

    private void AssertGuarded()
    {
      myShellLocks.ReentrancyGuard.AssertGuarded();
    }

    private void OnDelayedPump()
    {
      // The flag is reset before pumping so that a Queue call made while pumping can dispatch a
      // new pump.
      myPendedActionsExecutionDispatched = false;
      Pump();
    }
  }
}
