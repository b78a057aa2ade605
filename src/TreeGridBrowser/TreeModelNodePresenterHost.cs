/*
 * Runs queued presenter rebuilds in time-limited batches on the action invocator. ScheduleUpdate
 * enqueues a presenter and makes sure a single pump is queued; a pump rebuilds presenters in order
 * until the queue is empty or about 20 ms have passed, logging failures, and queues itself again
 * if work remains.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using JetBrains.Application.UI.Controls.TreeGrid;
using JetBrains.Util;
using JetBrains.Util.Logging;

namespace JetBrains.Platform.UIInteractive.Ide.TreeGridBrowser
{
  public class TreeModelNodePresenterHost : ITreeModelNodePresenterHost
  {
    private readonly IActionInvocator myActionInvocator;
    /// <summary>
    /// Checked after each rebuild, so a pump always handles at least one presenter and one slow
    /// rebuild can exceed the budget.
    /// </summary>
    private const int PumpOnceTimeBudgetMilliseconds = 20;

    public TreeModelNodePresenterHost(IActionInvocator actionInvocator)
    {
      myActionInvocator = actionInvocator;
    }

    public void ScheduleUpdate(TreeModelNodePresenter presenter)
    {
      // The same presenter may be enqueued more than once; a later RebuildContent returns early
      // when nothing is pending.
      myScheduledUpdates.Enqueue(presenter);
      SchedulePumpOnce();
    }

    /// <summary>
    /// True between queuing a pump and its start, so any number of ScheduleUpdate calls in between
    /// lead to one pump.
    /// </summary>
    private bool myPumpOnceScheduled;
    private readonly Queue<TreeModelNodePresenter> myScheduledUpdates = new Queue<TreeModelNodePresenter>();

    private void SchedulePumpOnce()
    {
      if (myPumpOnceScheduled)
        return;

      myPumpOnceScheduled = true;
      myActionInvocator.Queue(OnPumpOnce);
    }

    private void OnPumpOnce()
    {
      myPumpOnceScheduled = false;

      var sw = Stopwatch.StartNew();
      do
      {
        if (myScheduledUpdates.IsEmpty())
          return;

        var item = myScheduledUpdates.Dequeue();
        try
        {
          item.RebuildContent();
        }
        catch (Exception e)
        {
          Logger.LogException(e);
        }
      } while (sw.ElapsedMilliseconds <= PumpOnceTimeBudgetMilliseconds);

      if (!myScheduledUpdates.IsEmpty())
        SchedulePumpOnce();
    }
  }
}
