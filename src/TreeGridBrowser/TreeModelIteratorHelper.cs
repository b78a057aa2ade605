/*
 * Walks a TreeModel in depth-first pre-order, visiting a node before its children, and treats the
 * roots list as the top-level siblings. Next descends to the first child only when the predicate
 * accepts the node. Otherwise it climbs through GetNextSiblingOrNextParent. Previous is the
 * inverse: it returns the deepest last descendant of the previous sibling under the same
 * predicate, or the container. A rejected node is still visited, but its subtree is skipped.
 */
using System;
using System.Collections.Generic;
using JetBrains.Annotations;
using JetBrains.Application.UI.BindableLinq.Interfaces;
using JetBrains.Application.UI.TreeModels;
using JetBrains.Util;
using JetBrains.Util.Logging;

namespace JetBrains.Platform.UIInteractive.Ide.TreeGridBrowser
{
  public static class TreeModelIteratorHelper
  {
    /// <summary>
    /// Example: roots [A,B], where A has children [A1,A2], yield A, A1, A2, B. With a predicate
    /// rejecting A, they yield A, B. A null predicate accepts every node.
    /// </summary>
    public static IEnumerable<TreeModelNode> Enumerate(TreeModel treeModel, [CanBeNull] Func<TreeModelNode, bool> predicate = null)
    {
      if (treeModel.Roots.Count == 0)
        yield break;

      var node = treeModel.Roots[0];
      do
      {
        yield return node;
      } while ((node = Next(treeModel, node, treeModel.Roots, predicate ?? JetFunc<TreeModelNode>.True)) != null);
    }

    [CanBeNull]
    public static TreeModelNode Next([NotNull] TreeModel treeModel, [NotNull] TreeModelNode node, [NotNull] IBindableView<TreeModelNode> roots, [NotNull] Func<TreeModelNode, bool> predicate)
    {
      // HasChildren is tested first, so the predicate runs only on nodes reporting children; their
      // list may still turn out empty.
      if (node.HasChildren && predicate(node))
      {
        var children = node.Children;
        if (children.Count > 0)
          return children[0];
      }

      return GetNextSiblingOrNextParent(treeModel, node, roots, predicate);
    }

    [CanBeNull]
    public static TreeModelNode GetNextSiblingOrNextParent([NotNull] TreeModel treeModel, [NotNull] TreeModelNode node, [NotNull] IBindableView<TreeModelNode> roots, [NotNull] Func<TreeModelNode, bool> predicate)
    {
      // A null container marks a top-level node, whose siblings are the roots.
      var container = treeModel.GetNodeContainer(node);
      var source = container != null ? container.Children : roots;
      var index = source.IndexOf(node);
      // A node missing from its own sibling list is logged and yields null, which ends any
      // Enumerate loop.
      if (index == -1)
      {
        Logger.LogMessage(LoggingLevel.WARN, $"Invalid container of '{node}' in its Model");
        return null;
      }
      // For the last sibling, the search recurses up through containers until an ancestor has a
      // next sibling; it ends in null when the chain reaches the last root.
      if (index == source.Count - 1)
      {
        if (container != null)
          return GetNextSiblingOrNextParent(treeModel, container, roots, predicate);
        return null;
      }

      return source[index + 1];
    }

    [CanBeNull]
    public static TreeModelNode Previous([NotNull] TreeModel treeModel, [NotNull] TreeModelNode node, [NotNull] IBindableView<TreeModelNode> roots, [NotNull] Func<TreeModelNode, bool> predicate)
    {
      var container = treeModel.GetNodeContainer(node);
      var source = container != null ? container.Children : roots;
      var index = source.IndexOf(node);
      if (index == -1)
      {
        Logger.LogMessage(LoggingLevel.WARN, $"Invalid container of '{node}' in its Model");
        return null;
      }
      // A first child's predecessor is its container, so the first root yields null.
      if (index == 0)
        return container;

      return LastChild(source[index - 1], predicate);
    }

    [NotNull]
    private static TreeModelNode LastChild([NotNull] TreeModelNode node, [NotNull] Func<TreeModelNode, bool> predicate)
    {
      // Descends through last children while the predicate accepts. Example: if A's last child A2
      // has the single child X, then Previous(B) gives X.
      while (node.HasChildren && predicate(node))
      {
        var children = node.Children;
        if (children.Count <= 0)
          break;

        node = children[children.Count - 1];
      }
      return node;
    }
  }
}
