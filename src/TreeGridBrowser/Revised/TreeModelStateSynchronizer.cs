/*
 * Keeps no state: the constructor takes a tree model and ignores it.
 */
using JetBrains.Application.UI.TreeModels;

namespace JetBrains.Platform.UIInteractive.Ide.TreeGridBrowser.Revised;

internal class TreeModelStateSynchronizer
{
  public TreeModelStateSynchronizer(TreeModel model)
  {
  }
}
