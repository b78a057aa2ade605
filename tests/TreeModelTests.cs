/*
 * Tests the revised exporter and the tree walking helpers on an eight-node model with three roots.
 * Each export wraps a MemoryStream in a text or XML writer, TreeModelExporter walks the nodes into
 * that writer, and the bytes are decoded as UTF-8 with any byte-order mark removed. Further tests
 * step forwards and backwards through the model with TreeModelIteratorHelper and check
 * TreeModelProviderFromTreeModel's children, parents, identities and the change events it raises
 * while the model is updated.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Example;
using JetBrains.Application.UI.Controls.TreeListView.Contracts;
using JetBrains.Application.UI.TreeModels;
using JetBrains.Platform.UIInteractive.Ide.TreeBrowserWPF;
using JetBrains.Platform.UIInteractive.Ide.TreeGridBrowser;
using JetBrains.Platform.UIInteractive.Ide.TreeGridBrowser.Revised.Exporting;
using Xunit;

namespace UIInteractive.Ide.Tests
{
  /// <summary>The revised exporter, walking a tree, and a tree model as a tree-list provider.</summary>
  public class TreeModelTests
  {
    /// <summary>
    /// Roots A, B and C; A holds A1, which holds A1a and A1b, and A2; B holds B1.
    /// </summary>
    private readonly TreeModel myModel = TreeFile.Parse(new[] {"A", "  A1", "    A1a", "    A1b", "  A2", "B", "  B1", "C"});

    private TreeModelNode Node(string text) => TreeFile.Find(myModel, text);

    /// <summary>
    /// Decodes the whole stream; stripping the mark lets tests compare text whether or not the
    /// writer emits a preamble.
    /// </summary>
    private static string Write(Func<Stream, ITreeModelExportWriter> createWriter, Action<ITreeModelExportWriter> export)
    {
      var stream = new MemoryStream();
      export(createWriter(stream));
      return Encoding.UTF8.GetString(stream.ToArray()).TrimStart('\uFEFF');
    }

    [Fact]
    public void TextWriterIndentsOneSpaceALevelWithNoTrailingNewline()
    {
      var text = Write(s => new TreeModelExportTextWriter(s), w => TreeModelExporter.Export(myModel, w, new NodeExportPresentation()));
      // One space per level and no newline after the last line, unlike the two-space,
      // newline-terminated text from the export dialog.
      Assert.Equal(string.Join(Environment.NewLine, "A", " A1", "  A1a", "  A1b", " A2", "B", " B1", "C"), text);
    }

    [Fact]
    public void XmlWriterNestsByLevelGoingUpStayingAndGoingDown()
    {
      var xml = Write(s => new TreeModelExportXmlWriter(s), w => TreeModelExporter.Export(myModel, w, new NodeExportPresentation()));
      // EndsWith skips anything written before the model element; A1b closing A1 before A2, and A2
      // closing A before B, show nesting going back up.
      Assert.EndsWith("<model><node name=\"A\"><node name=\"A1\"><node name=\"A1a\" /><node name=\"A1b\" /></node><node name=\"A2\" /></node>" +
                      "<node name=\"B\"><node name=\"B1\" /></node><node name=\"C\" /></model>", xml);
    }

    [Fact]
    public void ExportOfOneNodeCoversItsSubtreeOrOnlyItself()
    {
      var exportA1 = new Func<bool, string>(recursively => Write(s => new TreeModelExportTextWriter(s), w => TreeModelExporter.Export(Node("A1"), w, new NodeExportPresentation(), recursively)));
      // Exported alone, A1 keeps the one-space indent of its depth.
      Assert.Equal(" A1", exportA1(false));
      Assert.Equal(string.Join(Environment.NewLine, " A1", "  A1a", "  A1b"), exportA1(true));

      // With several roots and recursion, A2 has no children, while B brings B1.
      var several = Write(s => new TreeModelExportTextWriter(s), w => TreeModelExporter.Export(new[] {Node("A2"), Node("B")}, w, new NodeExportPresentation(), true));
      Assert.Equal(string.Join(Environment.NewLine, " A2", "B", " B1"), several);
    }

    [Fact]
    public void ExporterChecksItsArguments()
    {
      var writer = new TreeModelExportTextWriter(new MemoryStream());
      var presentation = new NodeExportPresentation();
      // Each null argument is reported under its own parameter name.
      Assert.Throws<ArgumentNullException>("root", () => TreeModelExporter.Export((TreeModelNode) null, writer, presentation, true));
      Assert.Throws<ArgumentNullException>("writer", () => TreeModelExporter.Export(myModel, null, presentation));
      Assert.Throws<ArgumentNullException>("presentationProvider", () => TreeModelExporter.Export(new[] {Node("A")}, writer, null, true));
    }

    [Fact]
    public void EnumerateWalksInDisplayOrderAndExpandsOnlyAcceptedNodes()
    {
      Assert.Equal(new[] {"A", "A1", "A1a", "A1b", "A2", "B", "B1", "C"}, TreeModelIteratorHelper.Enumerate(myModel).Select(n => n.ToString()));
      // A1 is rejected by the filter yet still visited; only its children, A1a and A1b, are
      // skipped.
      Assert.Equal(new[] {"A", "A1", "A2", "B", "B1", "C"}, TreeModelIteratorHelper.Enumerate(myModel, n => n.ToString() != "A1").Select(n => n.ToString()));
    }

    [Fact]
    public void NextGoesIntoChildrenAndPastALastChild()
    {
      // Every node is accepted, so Next follows display order; C is the last node, so there is
      // nothing after it.
      TreeModelNode Next(string text) => TreeModelIteratorHelper.Next(myModel, Node(text), myModel.Roots, _ => true);
      Assert.Same(Node("A1a"), Next("A1"));
      Assert.Same(Node("A2"), Next("A1b"));
      Assert.Same(Node("B"), Next("A2"));
      Assert.Null(Next("C"));
    }

    [Fact]
    public void PreviousGoesToTheDeepestLastDescendantOrToTheContainer()
    {
      TreeModelNode Previous(string text) => TreeModelIteratorHelper.Previous(myModel, Node(text), myModel.Roots, _ => true);
      // Stepping back from B lands on A2, A's last descendant, and from A1a on its parent A1.
      Assert.Same(Node("A2"), Previous("B"));
      Assert.Same(Node("A1b"), Previous("A2"));
      Assert.Same(Node("A1"), Previous("A1a"));
      Assert.Null(Previous("A"));
      // Once A is rejected, its children are not entered, so stepping back from B stops at A
      // instead of A2.
      Assert.Same(Node("A"), TreeModelIteratorHelper.Previous(myModel, Node("B"), myModel.Roots, n => n.ToString() != "A"));
    }

    [Fact]
    public void NodeMissingFromItsSiblingsEndsTheWalk()
    {
      // A node from another model is not found among the siblings, so both walks give null.
      var stranger = TreeFile.Parse(new[] {"X"}).Roots[0];
      Assert.Null(TreeModelIteratorHelper.Next(myModel, stranger, myModel.Roots, _ => true));
      Assert.Null(TreeModelIteratorHelper.Previous(myModel, stranger, myModel.Roots, _ => true));
    }

    [Fact]
    public void ProviderShowsTheModelWithParentsAndIdentities()
    {
      var provider = new TreeModelProviderFromTreeModel(myModel);
      // The root is the model itself, whose children are the root nodes.
      Assert.Same(myModel, provider.Root);
      Assert.True(provider.HasChildren(provider.Root));
      Assert.Equal(new[] {"A", "B", "C"}, provider.GetChildren(provider.Root).Cast<TreeModelNode>().Select(n => n.ToString()));
      Assert.Equal(new[] {"A1a", "A1b"}, provider.GetChildren(Node("A1")).Cast<TreeModelNode>().Select(n => n.ToString()));
      Assert.False(provider.HasChildren(Node("C")));

      var restore = provider.GetStateRestoreSupport();
      // A node's identity is its text, so the duplicate added under C shares B1's identity and
      // FromIdentity returns both, B1 first.
      Assert.Equal("B1", restore.GetIdentity(Node("B1")));
      Assert.Same(Node("B"), restore.GetAdvanced().GetParent(Node("B1")));
      Assert.Null(restore.GetAdvanced().GetParent(Node("B")));

      var duplicate = myModel.AddNode(Node("C"), "B1");
      Assert.Equal(new object[] {Node("B1"), duplicate}, restore.GetAdvanced().FromIdentity("B1"));
    }

    [Fact]
    public void ProviderReportsAModelUpdateAsAHardReset()
    {
      var provider = new TreeModelProviderFromTreeModel(myModel);
      var events = new List<string>();
      var tracker = provider.GetChangeTracker();
      tracker.ModelChanging += sender => events.Add("changing");
      // Records each reset's type and whether it targeted the root.
      tracker.NotifyReset += (sender, node, type) => events.Add(type + (node == provider.Root ? " of the root" : ""));
      tracker.ModelChanged += sender => events.Add("changed");

      myModel.Update(() =>
      {
        events.Add("update");
        myModel.AddNode(null, "D");
      });

      // ModelChanging fires before the update runs; the added node then yields one hard reset of
      // the root, followed by ModelChanged.
      Assert.Equal(new[] {"changing", "update", "HardReset of the root", "changed"}, events);
      // D was added with a null parent, so it became a fourth root.
      Assert.Equal(4, provider.GetChildren(provider.Root).Count);
    }
  }
}
