/*
 * Adapts a TreeModel to the tree-list view contracts. The model object itself stands in as the
 * root, its children are the model's Roots, and every other item is treated as a TreeModelNode.
 * The model's Updating event is forwarded as ModelChanging; its Updated event becomes a hard reset
 * followed by ModelChanged. The class serves as its own change tracker and state-restore support:
 * a node's identity is its DataValue, and GetNodes maps an identity back to nodes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using JetBrains.Annotations;
using JetBrains.Application.UI.TreeModels;
using JetBrains.Application.UI.Controls.TreeListView.Contracts;
using JetBrains.Util;
using JetBrains.Util.Special;

namespace JetBrains.Platform.UIInteractive.Ide.TreeBrowserWPF
{
  /// <summary>
  /// Implements <see cref="ITreeModelProvider"/> based on <see cref="TreeModel"/>
  /// </summary>
  public class TreeModelProviderFromTreeModel : ITreeModelProvider, ITreeModelChangeTracker, ITreeStateRestoreSupportSimple, ITreeStateRestoreSupportAdvanced
  {
    [NotNull] private readonly TreeModel myTreeModel;

    /// <summary>
    /// Each event starts with an empty handler, so raising it needs no null check.
    /// </summary>
    public event Action<ITreeModelChangeTracker> ModelChanging = tracker =>
      {};
    public event ResetChangeDelegate NotifyReset = (tracker, model, resetType) => {};
    public event Action<ITreeModelChangeTracker> ModelChanged = tracker => {};

    public TreeModelProviderFromTreeModel([NotNull] TreeModel treeModel)
    {
      myTreeModel = treeModel;
      myTreeModel.Updating += TreeModelOnUpdating;
      myTreeModel.Updated += TreeModelOnUpdated;
    }

    private void TreeModelOnUpdating(object sender, EventArgs eventArgs)
    {
      ModelChanging(this);
    }

    private void TreeModelOnUpdated(object sender, EventArgs eventArgs)
    {
      // The reset is raised before ModelChanged, so listeners rebuild from the model before they
      // get the change-finished notice.
      NotifyReset(this, myTreeModel, ResetType.HardReset);
      ModelChanged(this);
    }

    public object Root => myTreeModel;

    public bool HasChildren(object model)
    {
      // Reference comparison recognizes the root, which always reports children even when Roots is
      // empty.
      if (model == myTreeModel)
        return true;

      var treeModelNode = model as TreeModelNode;
      return treeModelNode.HasChildren;
    }

    public IList GetChildren(object parent)
    {
      if (parent == myTreeModel)
        return myTreeModel.Roots;

      var treeModelNode = parent as TreeModelNode;
      return treeModelNode.Children;
    }

    public ITreeModelChangeTracker GetChangeTracker()
    {
      return this;
    }

    public IEqualityComparer<object> GetCustomComparer()
    {
      return null;
    }

    public ITreeStateRestoreSupportSimple GetStateRestoreSupport()
    {
      return this;
    }

    public object GetIdentity(object model)
    {
      var treeModelNode = model as TreeModelNode;
      // Falls back to the object itself when it is not a node or its DataValue is null; the root
      // TreeModel therefore is its own identity.
      return treeModelNode.IfNotNull(node => node.DataValue) ?? model;
    }

    public ITreeStateRestoreSupportAdvanced GetAdvanced()
    {
      return this;
    }

    public IEnumerable<object> FromIdentity(object identity)
    {
      // One identity can match several nodes; all of them are copied into an array.
      return myTreeModel.GetNodes(identity).ToArray();
    }

    public object GetParent(object model)
    {
      var treeModelNode = model as TreeModelNode;
      if (treeModelNode != null)
        return myTreeModel.GetNodeContainer(treeModelNode);
      // Any non-node, the root model included, fails the assertion with the value attached, and
      // then null is returned.
      AssertionWithSensitiveData.Fail("Unxpected element passed to GetParent", Pair.Of("Model", model));
      return null;
    }
  }
}
