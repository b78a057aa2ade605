/*
 * Declares a provider that writes one tree model node's presentation into an export writer.
 */
using JetBrains.Application.UI.TreeModels;

namespace JetBrains.Platform.UIInteractive.Ide.TreeGridBrowser.Revised.Exporting
{
  public interface ITreeModelNodeExportPresentationProvider
  {
    void Write(TreeModelNode node, ITreeModelExportWriter writer);
  }
}
