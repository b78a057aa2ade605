using System.Collections.Generic;
using System.IO;
using JetBrains.Application.DataContext;
using JetBrains.Application.UI.Controls.Utils;
using JetBrains.Application.UI.TreeBrowser;
using JetBrains.Application.UI.TreeModels;
using JetBrains.IDE.TreeBrowser;
using JetBrains.Platform.UIInteractive.Ide.TreeGridBrowser.Revised.Exporting;
using JetBrains.UI.RichText;

namespace Example
{
  /// <summary>Presents a node by its text.</summary>
  public class NodeTextPresenter : StructuredPresenter<TreeModelNode, IPresentableItem>
  {
    public override void UpdateItem(TreeModelNode node, IPresentableItem item, PresentationState state) =>
      item.RichText.Append(node.DataValue.ToString(), TextStyle.Default);
  }

  /// <summary>A tree browser over a model read from a tree file; the title is the file's name.</summary>
  public class TreeFileDescriptor : TreeModelBrowserDescriptorBase
  {
    public TreeFileDescriptor(string title, TreeModel model)
    {
      Title.Value = title;
      Model = model;
    }

    public override TreeModel Model { get; }
    public override StructuredPresenter<TreeModelNode, IPresentableItem> Presenter { get; } = new NodeTextPresenter();
  }

  /// <summary>One cell a node, filled by the descriptor's presenter, as the tree view gives them.</summary>
  public class CellPresentations : ITreeViewCellPresentationsProvider
  {
    private readonly TreeModelBrowserDescriptorBase myDescriptor;

    public CellPresentations(TreeModelBrowserDescriptorBase descriptor)
    {
      myDescriptor = descriptor;
    }

    public IPresentableItem[] GetCellPresentations(TreeModelNode node)
    {
      var item = new PresentableItem();
      myDescriptor.Presenter.UpdateItem(node, item, new PresentationState());
      return new IPresentableItem[] {item};
    }
  }

  /// <summary>Writes each node as one text, named "name".</summary>
  public class NodeExportPresentation : ITreeModelNodeExportPresentationProvider
  {
    public void Write(TreeModelNode node, ITreeModelExportWriter writer) => writer.WriteText("name", new RichText(node.DataValue.ToString()));
  }

  // CellPresentations and TreePanelDataRules play the part of the WPF tree view, which cannot run here.
  public static class TreeHost
  {
    /// <summary>The data rules that a tree panel gives: its descriptor, its selected nodes and its cell presentations.</summary>
    public static IList<IDataRule> TreePanelDataRules(TreeFileDescriptor descriptor, IList<TreeModelNode> selection) =>
      DataRules
        .AddRule("Example", TreeModelBrowser.TREE_MODEL_DESCRIPTOR, descriptor)
        .AddRule("Example", TreeModelBrowser.TREE_MODEL_NODES, selection)
        .AddRule("Example", TreeModelBrowser.TREE_VIEW_CELL_PRESENTATIONS_PROVIDER, new CellPresentations(descriptor));

    public static TreeFileDescriptor ReadDescriptor(string treeFile) =>
      new TreeFileDescriptor(Path.GetFileNameWithoutExtension(treeFile), TreeFile.Read(treeFile));
  }
}
