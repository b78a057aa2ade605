using System.IO;
using JetBrains.Application.Progress;
using JetBrains.Application.UI.Controls.Utils;
using JetBrains.Application.UI.TreeBrowser;
using JetBrains.Application.UI.TreeModels;

namespace JetBrains.Platform.UIInteractive.Ide.TreeBrowser.Exporting
{
  /// <summary>
  /// Writes one line per node, with each cell's text indented two spaces per tree level.
  /// </summary>
  internal class TreeModelExportTextBuilder : TreeModelCellPresentersExportBase
  {
    [JetBrains.Annotations.NotNull] private readonly TextWriter myBuilder;

    public TreeModelExportTextBuilder(TextWriter builder, ITreeViewCellPresentationsProvider cellPresentationsProvider)
      : base(cellPresentationsProvider)
    {
      myBuilder = builder;
    }

    protected override void ProcessCellPresentations(int level, TreeModelNode treeModelNode, IPresentableItem[] cellPresenters, IProgressIndicator progress)
    {
      try
      {
        progress.Start(cellPresenters.Length);
        for (int i = 0; i < cellPresenters.Length; i++)
        {
          myBuilder.Write(new string(' ', level*2));
          myBuilder.Write(cellPresenters[i].RichText.Text);
          // This uses the same separator rule as the HTML export: ", " after every cell but the last.
          if (i != cellPresenters.Length - 1)
          {
            myBuilder.Write(", ");
          }
          progress.Advance();
        }
        myBuilder.WriteLine();
      }
      finally
      {
        progress.Stop();
      }
    }
  }
}
