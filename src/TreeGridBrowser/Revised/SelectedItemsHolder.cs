/*
 * Caches the selected tree model nodes, computing them lazily on first read and refreshing them
 * whenever any of the given signals fires. All signals feed one grouping event, so a burst of
 * changes within the 25 ms window leads to a single Calculate call rather than one per signal.
 */
using System;
using System.Collections.Generic;
using JetBrains.Application.Threading;
using JetBrains.DataFlow;
using JetBrains.Threading;
using JetBrains.Application.UI.TreeModels;

namespace JetBrains.Platform.UIInteractive.Ide.TreeGridBrowser.Revised;

internal class SelectedItemsHolder
{
  private readonly ISelectedNodesCalculator mySelectedNodesCalculator;

  private IList<TreeModelNode> mySelectedNodes;

  public IList<TreeModelNode> SelectedNodes
  {
    get
    {
      // The first read computes synchronously, so it does not depend on any signal having fired
      // before it.
      if (myIsFirstTime)
      {
        myIsFirstTime = false;
        Recalculate();
      }

      return mySelectedNodes;
    }
  }

  private bool myIsFirstTime;

  public SelectedItemsHolder(Lifetime lifetime, ISelectedNodesCalculator selectedNodesCalculator, IThreading threading, params ISelectedItemsChangedSignal[] signals)
  {
    myIsFirstTime = true;
    mySelectedNodesCalculator = selectedNodesCalculator;
    GroupingEvent changedEvent = threading.CreateGroupingEvent(lifetime, "SelectedItemsHolder::Recalculate", TimeSpan.FromMilliseconds(25), Recalculate);
    foreach (ISelectedItemsChangedSignal signal in signals)
      signal.Changed.Advise(lifetime, changedEvent.FireIncomingDontProlongate);
  }
  
  private void Recalculate()
  {
    mySelectedNodes = mySelectedNodesCalculator.Calculate();
  }
}
