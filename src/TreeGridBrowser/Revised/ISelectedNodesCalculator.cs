/*
 * Declares a calculator that returns the currently selected tree model nodes as a list.
 */
using System.Collections.Generic;
using JetBrains.Application.UI.TreeModels;

namespace JetBrains.Platform.UIInteractive.Ide.TreeGridBrowser.Revised
{
  internal interface ISelectedNodesCalculator
  {
    IList<TreeModelNode> Calculate();
  }
}
