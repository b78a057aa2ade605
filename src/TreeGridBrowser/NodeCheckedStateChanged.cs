/*
 * Declares the handler signature for events raised when a node's checked state changes.
 */
namespace JetBrains.Platform.UIInteractive.Ide.TreeGridBrowser
{
  public delegate void NodeCheckedStateChangedEventHandler(object sender, NodeCheckedStateChangedEventArgs args);
}
