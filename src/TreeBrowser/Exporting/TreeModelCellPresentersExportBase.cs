/*
 * TreeModelVisitor walks tree model nodes and hands each one to ProcessTreeModelNode, nesting a
 * sub-progress per node. Process takes the model's UI read lock when the model is an ITreeModel.
 * It then finds each given node's depth by climbing its containers, and either visits the node's
 * subtree or processes only that node. During recursive visits, nodes whose DataValue is
 * ITempNodeValue are skipped along with their subtrees. TreeModelCellPresentersExportBase
 * implements ProcessTreeModelNode by fetching a node's cell presentations and passing them to
 * ProcessCellPresentations.
 */
using System.Collections.Generic;
using JetBrains.Annotations;
using JetBrains.Application.Progress;
using JetBrains.Application.UI.Controls.Utils;
using JetBrains.Application.UI.TreeBrowser;
using JetBrains.Application.UI.TreeModels;
using JetBrains.Application.UI.TreeModels.New;
using JetBrains.Util.Concurrency;

namespace JetBrains.Platform.UIInteractive.Ide.TreeBrowser.Exporting
{
  public abstract class TreeModelVisitor
  {
    protected abstract void ProcessTreeModelNode(int level, [NotNull] TreeModelNode treeModelNode, [NotNull] IProgressIndicator progress);

    /// <summary>
    /// Visits the specified tree model node and its sub-nodes and processes every node.
    /// </summary>
    /// <param name="treeModelNode">The tree model node.</param>
    /// <param name="progress">The progress.</param>
    protected virtual void VisitTreeModelNode(int level, [NotNull] TreeModelNode treeModelNode, [NotNull] IProgressIndicator progress)
    {
      // Cancellation is checked before any work on this node begins.
      progress.CheckForInterrupt();
      try
      {
        var children = treeModelNode.Children;
        // One unit covers the node itself and one covers each child. For example, 3 children start
        // 4 units. Start comes before the temp check, so the Stop in finally always has a matching
        // Start.
        progress.Start(children.Count + 1);
        // A temp node is skipped together with its children.
        if (CheckTreeNodeIsTemp(treeModelNode))
          return;
        ProcessTreeModelNode(level, treeModelNode, progress.CreateSubProgress());

        foreach (var child in children)
          VisitTreeModelNode(level + 1, child, progress.CreateSubProgress());
      }
      finally
      {
        progress.Stop();
      }
    }

    public virtual void Process(TreeModel treeModel, [NotNull] IList<TreeModelNode> treeModelNodes, [NotNull] IProgressIndicator progress, bool recursively)
    {
      var newTreeModel = treeModel as ITreeModel;
      if (newTreeModel != null)
      {
        // Only models implementing ITreeModel have a UI lock; any other TreeModel is processed
        // without one.
        using (SyncExtensions.Using(newTreeModel.UILock.ReadLock))
          ProcessWithLock(treeModel, treeModelNodes, progress, recursively);
      }
      else
        ProcessWithLock(treeModel, treeModelNodes, progress, recursively);
    }

    private void ProcessWithLock(TreeModel treeModel, [NotNull] IList<TreeModelNode> treeModelNodes, [NotNull] IProgressIndicator progress, bool recursively)
    {
      try
      {
        // One unit per given node. The temp-node check lives only in VisitTreeModelNode, so the
        // non-recursive branch processes each given node as is.
        progress.Start(treeModelNodes.Count);
        foreach (var treeModelNode in treeModelNodes)
          if (recursively)
            VisitTreeModelNode(GetLevel(treeModel, treeModelNode), treeModelNode, progress.CreateSubProgress());
          else
            ProcessTreeModelNode(GetLevel(treeModel, treeModelNode), treeModelNode, progress.CreateSubProgress());
      }
      finally
      {
        progress.Stop();
      }
    }

    /// <summary>
    /// Counts the containers above the node. A root, whose container is null, gives 0; a grandchild
    /// of a root gives 2. The nesting in the export then matches the node's real depth even when
    /// only a selection is exported.
    /// </summary>
    private int GetLevel(TreeModel treeModel, [NotNull] TreeModelNode treeModelNode)
    {
      var level = 0;
      while((treeModelNode = treeModel.GetNodeContainer(treeModelNode)) != null)
        level++;
      return level;
    }

    /// <summary>
    /// Returns false for null.
    /// </summary>
    protected static bool CheckTreeNodeIsTemp(TreeModelNode treeModelNode)
    {
      return treeModelNode != null && (treeModelNode.DataValue is ITempNodeValue);
    }
  }

  public abstract class TreeModelCellPresentersExportBase : TreeModelVisitor
  {
    private readonly ITreeViewCellPresentationsProvider myCellPresentationsProvider;

    protected TreeModelCellPresentersExportBase(ITreeViewCellPresentationsProvider cellPresentationsProvider)
    {
      myCellPresentationsProvider = cellPresentationsProvider;
    }

    protected override void ProcessTreeModelNode(int level, TreeModelNode treeModelNode, IProgressIndicator progress)
    {
      progress.CheckForInterrupt();
      try
      {
        // The single unit is handed to ProcessCellPresentations as its sub-progress.
        progress.Start(1);
        var presentations = myCellPresentationsProvider.GetCellPresentations(treeModelNode); 
        ProcessCellPresentations(level, treeModelNode, presentations, progress.CreateSubProgress());
      }
      finally
      {
        progress.Stop();
      }
    }

    protected abstract void ProcessCellPresentations(int level, TreeModelNode treeModelNode, IPresentableItem[] cells, IProgressIndicator progress);
  }
}
