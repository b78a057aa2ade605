// Stand-in for the host platform: shell locks, the reentrancy guard, grouping events and task queues.
// The read lock is a real reader/writer lock; the guard runs actions at once unless another guarded
// action is running, in which case they run right after it.
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using JetBrains.DataFlow;
using JetBrains.Threading;
using JetBrains.Util.Threading.Tasks;

namespace JetBrains.Threading
{
  public enum TaskPriority
  {
    Normal
  }

  /// <summary>Reentrancy contracts of a member; the attribute carries no behaviour.</summary>
  public enum Rgc
  {
    Invariant,
    Guarded,
    Guard,
    REENTRANT
  }

  [AttributeUsage(AttributeTargets.All)]
  public sealed class GuardAttribute : Attribute
  {
    public GuardAttribute(Rgc contract)
    {
    }
  }

  public class ReentrancyGuard
  {
    private readonly Queue<Action> myQueue = new Queue<Action>();
    private bool myIsExecuting;

    public void AssertGuarded()
    {
      if (!myIsExecuting)
        throw new InvalidOperationException("Must be executed under the reentrancy guard.");
    }

    public bool TryExecute(string name, Action action)
    {
      if (myIsExecuting)
        return false;
      Execute(action);
      return true;
    }

    public void ExecuteOrQueue(string name, Action action, TaskPriority priority = TaskPriority.Normal) => Queue(name, action, priority);

    /// <summary>
    /// This stub runs the action at once when no guarded action is running, unlike the platform's
    /// guard, whose Queue always defers the action to run later.
    /// </summary>
    public void Queue(string name, Action action, TaskPriority priority = TaskPriority.Normal)
    {
      myQueue.Enqueue(action);
      if (!myIsExecuting)
        Execute(null);
    }

    private void Execute(Action first)
    {
      myIsExecuting = true;
      try
      {
        first?.Invoke();
        while (myQueue.Count > 0)
          myQueue.Dequeue()();
      }
      finally
      {
        myIsExecuting = false;
      }
    }
  }

  /// <summary>
  /// Runs its action once the delay has passed since the incoming fire; a prolongating fire restarts
  /// the delay, others keep the first deadline.
  /// </summary>
  public class GroupingEvent
  {
    private readonly Timer myTimer;
    private readonly TimeSpan myDelay;
    private bool myPending;

    public GroupingEvent(Lifetime lifetime, string name, TimeSpan delay, ReentrancyGuard guard, Action action)
    {
      myDelay = delay;
      myTimer = new Timer(_ => guard.Queue(name, () =>
      {
        myPending = false;
        if (!lifetime.IsTerminated)
          action();
      }));
      lifetime.AddAction(() => myTimer.Dispose());
    }

    public void FireIncoming()
    {
      myPending = true;
      myTimer.Change(myDelay, Timeout.InfiniteTimeSpan);
    }

    public void FireIncomingDontProlongate()
    {
      if (myPending)
        return;
      FireIncoming();
    }

    public void CancelIncoming()
    {
      myPending = false;
      myTimer.Change(Timeout.Infinite, Timeout.Infinite);
    }
  }
}

namespace JetBrains.Util.Threading.Tasks
{
  public class TaskHost
  {
    public void Queue(Lifetime lifetime, Action action)
    {
      Task.Run(() =>
      {
        if (!lifetime.IsTerminated)
          action();
      });
    }
  }
}

namespace JetBrains.Application.Threading
{
  public interface IThreading
  {
    ReentrancyGuard ReentrancyGuard { get; }
    TaskHost Tasks { get; }
    void ExecuteOrQueue(string name, Action action);
    GroupingEvent CreateGroupingEvent(Lifetime lifetime, string name, TimeSpan delay, Action action);
  }

  public interface IShellLocks : IThreading
  {
    ContentModelLocks ContentModelLocks { get; }
    void ExecuteWithReadLock(Action action);
    IDisposable UsingReadLock();
    void ExecuteOrQueueReadLock(Lifetime lifetime, string name, Action action);
  }

  public class ContentModelLocks
  {
    internal readonly ReaderWriterLockSlim Lock = new ReaderWriterLockSlim(LockRecursionPolicy.SupportsRecursion);

    public bool IsReadLockHeld => Lock.IsReadLockHeld || Lock.IsWriteLockHeld;
  }

  public class ShellLocks : IShellLocks
  {
    public ContentModelLocks ContentModelLocks { get; } = new ContentModelLocks();
    public ReentrancyGuard ReentrancyGuard { get; } = new ReentrancyGuard();
    public TaskHost Tasks { get; } = new TaskHost();

    public void ExecuteOrQueue(string name, Action action) => ReentrancyGuard.ExecuteOrQueue(name, action);

    public GroupingEvent CreateGroupingEvent(Lifetime lifetime, string name, TimeSpan delay, Action action) =>
      new GroupingEvent(lifetime, name, delay, ReentrancyGuard, action);

    public void ExecuteWithReadLock(Action action)
    {
      using (UsingReadLock())
        action();
    }

    public IDisposable UsingReadLock()
    {
      ContentModelLocks.Lock.EnterReadLock();
      return JetBrains.Util.Disposable.CreateAction(() => ContentModelLocks.Lock.ExitReadLock());
    }

    public void ExecuteOrQueueReadLock(Lifetime lifetime, string name, Action action) =>
      ReentrancyGuard.ExecuteOrQueue(name, () =>
      {
        if (!lifetime.IsTerminated)
          ExecuteWithReadLock(action);
      });
  }
}
