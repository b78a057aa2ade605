/*
 * Turns the tree grid view's FilterInvalidated event into a selection-changed signal by calling
 * the base Fire on every filter invalidation.
 */
using System;
using JetBrains.DataFlow;
using JetBrains.UI.Controls.TreeGrid.Revised;

namespace JetBrains.Platform.UIInteractive.Ide.TreeGridBrowser.Revised;

internal class SelectedItemsChangedSignalFromSearch : SelectedItemsChangedSignalBase
{
  public SelectedItemsChangedSignalFromSearch(Lifetime lifetime, TreeGridView view)
    : base(lifetime)
  {
    EventHandler onFilterInvalidated = (sender, args) => Fire();
    // Subscribes now and unsubscribes when the lifetime terminates.
    lifetime.AddBracket(() => view.FilterInvalidated += onFilterInvalidated, () => view.FilterInvalidated -= onFilterInvalidated);
  }
}
