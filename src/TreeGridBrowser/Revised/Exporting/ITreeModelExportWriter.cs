/*
 * Declares a writer for exporting tree nodes, where each node is bracketed by BeginWriteNode with
 * its nesting level and EndWriteNode, with images, rich text, line breaks and whitespace between,
 * and Close at the end.
 */
using JetBrains.UI.Icons;
using JetBrains.UI.RichText;

namespace JetBrains.Platform.UIInteractive.Ide.TreeGridBrowser.Revised.Exporting
{
  public interface ITreeModelExportWriter
  {
    void BeginWriteNode(int level);
    void EndWriteNode();

    void WriteImage(string identity, IconId id);
    void WriteText(string identity, RichText text);

    void WriteLinebreak();
    void WriteWhitespace();
    void Close();
  }
}
