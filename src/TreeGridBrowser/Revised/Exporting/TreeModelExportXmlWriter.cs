/*
 * Writes nodes as nested "node" elements under a "model" root, and each text piece becomes an
 * attribute named by its identity. Nesting follows from the levels passed to BeginWriteNode, since
 * elements are closed only when a later node needs it.
 */
using System.IO;
using System.Text;
using System.Xml;
using JetBrains.UI.Icons;
using JetBrains.UI.RichText;

namespace JetBrains.Platform.UIInteractive.Ide.TreeGridBrowser.Revised.Exporting
{
  public class TreeModelExportXmlWriter : ITreeModelExportWriter
  {
    private readonly XmlTextWriter myWriter;
    /// <summary>
    /// -1 means no node is open yet, so the first node never closes anything.
    /// </summary>
    private int myCurrentLevel = -1;

    public TreeModelExportXmlWriter(Stream stream)
    {
      myWriter = new XmlTextWriter(stream, Encoding.UTF8);
      myWriter.WriteStartDocument();
      myWriter.WriteStartElement("model");
    }

    public void BeginWriteNode(int level)
    {
      // For example, if the open node is at level 2 and the next is at level 1, two elements are
      // closed (the level-2 node and its level-1 parent), and the new node opens as that parent's
      // sibling.
      if (level <= myCurrentLevel)
        //close too many levels, equal number of levels + 1
        for (int i = 0, n = myCurrentLevel - level + 1; i < n; i++)
          myWriter.WriteEndElement();
      myCurrentLevel = level;
      myWriter.WriteStartElement("node");
    }

    public void EndWriteNode()
    {
    }

    public void WriteImage(string identity, IconId id)
    {
    }

    public void WriteLinebreak()
    {
    }

    public void WriteWhitespace()
    {
    }

    public void WriteText(string identity, RichText text)
    {
      // This works only while the node's start tag is still open, that is, before the next
      // BeginWriteNode writes a child element.
      myWriter.WriteAttributeString(identity, (string)text);
    }

    public void Close()
    {
      //none of the elements are explicitly closed, simply close the document
      myWriter.WriteEndDocument();
      // WriteEndDocument has already closed every element left open.
      myWriter.Flush();
    }
  }
}
