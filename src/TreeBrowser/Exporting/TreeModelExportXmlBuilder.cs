using System;
using System.Collections.Generic;
using System.Xml.Linq;
using JetBrains.Annotations;
using JetBrains.Application.Progress;
using JetBrains.Application.UI.Controls.Utils;
using JetBrains.Application.UI.TreeBrowser;
using JetBrains.Application.UI.TreeModels;

namespace JetBrains.Platform.UIInteractive.Ide.TreeBrowser.Exporting
{
  /// <summary>
  /// Builds a single model root in which each node becomes a nested node element and each cell
  /// becomes an attribute.
  /// </summary>
  internal class TreeModelExportXmlBuilder : TreeModelCellPresentersExportBase
  {
    [CanBeNull] private readonly string[] myColumnNames;
    [NotNull] private readonly XDocument myDocument;

    [CanBeNull] private XContainer myHead;

    public TreeModelExportXmlBuilder([NotNull] XDocument document, [NotNull] ITreeViewCellPresentationsProvider cellPresentationsProvider, string[] columnNames = null)
      : base(cellPresentationsProvider)
    {
      myDocument = document;
      myColumnNames = columnNames;
    }

    private bool myRecursively;

    public override void Process(TreeModel treeModel, IList<TreeModelNode> treeModelNodes, IProgressIndicator progress, bool recursively)
    {
      myRecursively = recursively;
      base.Process(treeModel, treeModelNodes, progress, recursively);
    }

    protected override void VisitTreeModelNode(int level, TreeModelNode treeModelNode, IProgressIndicator progress)
    {
      // Temporary nodes and their whole subtrees are left out, with no element of their own.
      if (CheckTreeNodeIsTemp(treeModelNode))
        return;

      InNodeElement(() => base.VisitTreeModelNode(level, treeModelNode, progress));
    }

    protected override void ProcessTreeModelNode(int level, TreeModelNode treeModelNode, IProgressIndicator progress)
    {
      // A non-recursive export processes each node without visiting it, so its element is made
      // here; a recursive one made it in VisitTreeModelNode.
      if (myRecursively)
        base.ProcessTreeModelNode(level, treeModelNode, progress);
      else
        InNodeElement(() => base.ProcessTreeModelNode(level, treeModelNode, progress));
    }

    private void InNodeElement(Action writeNode)
    {
      // The root is created lazily on the first node; an export with no nodes adds nothing to the
      // document.
      if (myHead == null)
      {
        myHead = new XElement("model");
        myDocument.Add(myHead);
      }

      var node = new XElement("node");
      myHead.Add(node);
      myHead = node;

      writeNode();
      myHead = myHead.Parent;
    }

    protected override void ProcessCellPresentations(int level, TreeModelNode treeModelNode, IPresentableItem[] cells, IProgressIndicator progress)
    {
      progress.CheckForInterrupt();
      try
      {
        progress.Start(cells.Length);
        for (int i = 0; i < cells.Length; i++)
        {
          // Given names are indexed by cell position, so there must be at least as many names as
          // cells, and no two can be equal, since an element cannot hold duplicate attribute
          // names.
          var attributeName = myColumnNames == null ? "column" + i : myColumnNames[i];
          var attr = new XAttribute(attributeName, cells[i].RichText.Text);
          myHead.Add(attr);
          progress.Advance();
        }
      }
      finally
      {
        progress.Stop();
      }
    }
  }
}
