/*
 * Answers parent queries for the tree grid by asking the tree model for a node's container. A null
 * node yields null, and any other node must be a TreeModelNode or the cast throws.
 */
using JetBrains.Application.UI.TreeModels;
using JetBrains.UI.Controls.TreeGrid.Revised;

namespace JetBrains.Platform.UIInteractive.Ide.TreeGridBrowser.Revised;

internal class TreeModelParentProvider : IParentProvider
{
  public TreeModel Model { get; set; }

  public TreeModelParentProvider(TreeModel model)
  {
    Model = model;
  }

  public object GetParent(object node)
  {
    if (node == null)
      return null;

    return Model.GetNodeContainer((TreeModelNode)node);
  }
}
