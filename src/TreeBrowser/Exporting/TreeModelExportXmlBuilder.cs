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

    protected override void VisitTreeModelNode(int level, TreeModelNode treeModelNode, IProgressIndicator progress)
    {
      // The root is created lazily on the first visit; an export with no nodes adds nothing to the
      // document.
      if (myHead == null)
      {
        myHead = new XElement("model");
        myDocument.Add(myHead);
      }

      var node = new XElement("node");
      myHead.Add(node);
      myHead = node;

      base.VisitTreeModelNode(level, treeModelNode, progress);
      myHead = myHead.Parent;
    }

    protected override void ProcessCellPresentations(int level, TreeModelNode treeModelNode, IPresentableItem[] cells, IProgressIndicator progress)
    {
      var columnNames = myColumnNames;
      progress.CheckForInterrupt();
      try
      {
        progress.Start(cells.Length);
        for (int i = 0; i < cells.Length; i++)
        {
          // Given names are indexed by cell position, so there must be at least as many names as
          // cells, and no two can be equal, since an element cannot hold duplicate attribute
          // names.
          var attributeName = columnNames == null ? "column" + i : columnNames[i];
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
