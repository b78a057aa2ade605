/*
 * Exposes a simple signal raised when the set of selected items changes.
 */
using JetBrains.DataFlow;

namespace JetBrains.Platform.UIInteractive.Ide.TreeGridBrowser.Revised
{
  internal interface ISelectedItemsChangedSignal
  {
    ISimpleSignal Changed { get; }
  }
}
