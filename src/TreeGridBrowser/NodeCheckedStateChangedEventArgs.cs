/*
 * Event data for a node's checked state change, carrying the node with its previous and current
 * values, where null is a third state.
 */
using JetBrains.Application.UI.Controls.TreeGrid.Helpers;
using JetBrains.Application.UI.TreeModels;

namespace JetBrains.Platform.UIInteractive.Ide.TreeGridBrowser
{

  public class NodeCheckedStateChangedEventArgs : ValueChangedEventArgs<bool?>
  {
    public TreeModelNode Node { get; private set; }

    public NodeCheckedStateChangedEventArgs(TreeModelNode node, bool? previous, bool? current)
      : base(previous, current)
    {
      Node = node;
    }
  }
}
