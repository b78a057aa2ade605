/*
 * Drives an export writer over tree nodes. Each node is written as its depth passed to
 * BeginWriteNode, then the presentation provider's output, then EndWriteNode. The public overloads
 * check their arguments, export, and call Close once at the end. In recursive mode the walk goes
 * forward with TreeModelIteratorHelper.Next from the given node until it reaches a precomputed
 * stop node.
 */
using System;
using System.Collections.Generic;
using JetBrains.Annotations;
using JetBrains.Application.UI.TreeModels;

namespace JetBrains.Platform.UIInteractive.Ide.TreeGridBrowser.Revised.Exporting
{
  public class TreeModelExporter
  {
    public static void Export([NotNull] TreeModelNode root, [NotNull] ITreeModelExportWriter writer, [NotNull] ITreeModelNodeExportPresentationProvider presentationProvider, bool recursively)
    {
      if (root == null)
        throw new ArgumentNullException("root");
      if (writer == null)
        throw new ArgumentNullException("writer");
      if (presentationProvider == null)
        throw new ArgumentNullException("presentationProvider");

      ExportInternal(root, writer, presentationProvider, recursively);

      // Close is called only here and in the other public overloads, so several nodes can be
      // exported into one writer before it is finalized.
      writer.Close();
    }

    private static void ExportInternal([NotNull] TreeModelNode root, [NotNull] ITreeModelExportWriter writer, [NotNull] ITreeModelNodeExportPresentationProvider presentationProvider, bool recursively)
    {
      if (root == null)
        throw new ArgumentNullException("root");
      if (writer == null)
        throw new ArgumentNullException("writer");
      if (presentationProvider == null)
        throw new ArgumentNullException("presentationProvider");


      if (!recursively)
      {
        writer.BeginWriteNode(GetLevel(root));
        presentationProvider.Write(root, writer);
        writer.EndWriteNode();

        return;
      }

      var current = root;
      // The stop node is the one the helper returns for root's next sibling or parent; the loop
      // also ends if Next yields null.
      var stop = TreeModelIteratorHelper.GetNextSiblingOrNextParent(current.Model, current, current.Model.Roots, _ => true);

      while (current != null && current != stop)
      {
        writer.BeginWriteNode(GetLevel(current));
        presentationProvider.Write(current, writer);
        writer.EndWriteNode();

        current = TreeModelIteratorHelper.Next(current.Model, current, current.Model.Roots, _ => true);
      }
    }

    public static void Export([NotNull] TreeModel treeModel, [NotNull] ITreeModelExportWriter writer, [NotNull] ITreeModelNodeExportPresentationProvider presentationProvider)
    {
      if (treeModel == null)
        throw new ArgumentNullException("treeModel");
      if (writer == null)
        throw new ArgumentNullException("writer");
      if (presentationProvider == null)
        throw new ArgumentNullException("presentationProvider");

      // The whole model is exported as its roots, each walked recursively.
      Export(treeModel.Roots, writer, presentationProvider, true);
    }

    public static void Export([NotNull] IEnumerable<TreeModelNode> nodes, [NotNull] ITreeModelExportWriter writer, [NotNull] ITreeModelNodeExportPresentationProvider presentationProvider, bool recursively)
    {
      if (nodes == null)
        throw new ArgumentNullException("nodes");
      if (writer == null)
        throw new ArgumentNullException("writer");
      if (presentationProvider == null)
        throw new ArgumentNullException("presentationProvider");

      foreach (var node in nodes)
        ExportInternal(node, writer, presentationProvider, recursively);

      writer.Close();
    }

    /// <summary>
    /// The level is the number of containers above the node, so a top-level node is 0 and its child
    /// is 1; it is absolute in the model, not relative to the exported root.
    /// </summary>
    private static int GetLevel(TreeModelNode treeModelNode)
    {
      int result = 0;
      while ((treeModelNode = treeModelNode.Model.GetNodeContainer(treeModelNode)) != null)
        result++;
      return result;
    }

  }
}
