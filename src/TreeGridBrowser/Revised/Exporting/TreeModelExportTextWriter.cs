/*
 * Writes the tree as plain text with one line per node, indented by one space per level. Only the
 * plain text of rich text is kept, and images are ignored.
 */
using System.IO;
using System.Linq;
using JetBrains.UI.Icons;
using JetBrains.UI.RichText;
using JetBrains.Util;

namespace JetBrains.Platform.UIInteractive.Ide.TreeGridBrowser.Revised.Exporting
{
  public class TreeModelExportTextWriter : ITreeModelExportWriter
  {
    private readonly StreamWriter myWriter;
    /// <summary>
    /// A newline is written before every node except the first, so the output has no trailing
    /// newline.
    /// </summary>
    private bool myFirstNode = true;

    public TreeModelExportTextWriter(Stream stream)
    {
      myWriter = new StreamWriter(stream);
    }

    public void BeginWriteNode(int level)
    {
      if (!myFirstNode)
        myWriter.WriteLine();
      myFirstNode = false;

      // Level 3 writes three spaces.
      Enumerable.Repeat(0, level).ForEach(_ => myWriter.Write(" "));
    }

    public void EndWriteNode()
    {
    }

    public void WriteImage(string identity, IconId id)
    {
    }

    public void WriteText(string identity, RichText text)
    {
      myWriter.Write(text.Text);
    }

    public void WriteLinebreak()
    {
      myWriter.WriteLine();
    }

    public void WriteWhitespace()
    {
      myWriter.Write(" ");
    }

    public void Close()
    {
      // Only flushes; the stream stays open for the caller.
      myWriter.Flush();
    }
  }
}
