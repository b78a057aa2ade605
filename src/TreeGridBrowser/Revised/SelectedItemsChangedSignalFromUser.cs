/*
 * Forwards every change to the tree grid view's selected items collection as a selection-changed
 * signal through the base Fire, whatever the change action.
 */
using System.Collections.Specialized;
using JetBrains.DataFlow;
using JetBrains.UI.Controls.TreeGrid.Revised;

namespace JetBrains.Platform.UIInteractive.Ide.TreeGridBrowser.Revised;

internal class SelectedItemsChangedSignalFromUser : SelectedItemsChangedSignalBase
{
  public SelectedItemsChangedSignalFromUser(Lifetime lifetime, TreeGridView treeGridView)
    : base(lifetime)
  {
    NotifyCollectionChangedEventHandler onSelectedItemsChanged = (o, e) => Fire();
    // The handler stays attached only until the lifetime terminates.
    lifetime.AddBracket(() => treeGridView.SelectedItemsChanged += onSelectedItemsChanged, () => treeGridView.SelectedItemsChanged -= onSelectedItemsChanged);
  }
}
