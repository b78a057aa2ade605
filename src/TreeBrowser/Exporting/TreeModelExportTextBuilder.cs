/*
 * Writes each node's cells as one plain-text line, putting two spaces per tree level before each
 * cell and ", " between cells.
 */
using System.IO;
using JetBrains.Application.Progress;
using JetBrains.Application.UI.Controls.Utils;
using JetBrains.Application.UI.TreeBrowser;
using JetBrains.Application.UI.TreeModels;

namespace JetBrains.Platform.UIInteractive.Ide.TreeBrowser.Exporting
{
  internal class TreeModelExportTextBuilder : TreeModelCellPresentersExportBase
  {
    [JetBrains.Annotations.NotNull] private readonly TextWriter myWriter;

    public TreeModelExportTextBuilder(TextWriter writer, ITreeViewCellPresentationsProvider cellPresentationsProvider)
      : base(cellPresentationsProvider)
    {
      myWriter = writer;
    }

    protected override void ProcessCellPresentations(int level, TreeModelNode treeModelNode, IPresentableItem[] cellPresenters, IProgressIndicator progress)
    {
      try
      {
        progress.Start(cellPresenters.Length);
        for (int i = 0; i < cellPresenters.Length; i++)
        {
          // At level 2 this writes four spaces.
          myWriter.Write(new string(' ', level*2));
          // Only the plain text is kept; styles and icons are dropped.
          myWriter.Write(cellPresenters[i].RichText.Text);
          // This uses the same separator rule as the HTML export: ", " after every cell but the last.
          if (i != cellPresenters.Length - 1)
          {
            myWriter.Write(", ");
          }
          progress.Advance();
        }
        // The line break comes after the last cell, so each node ends its own line.
        myWriter.WriteLine();
      }
      finally
      {
        progress.Stop();
      }
    }
  }
}
