/*
 * Tests the tree export provider the way the IDE drives it: a data context over a seven-node tree
 * is built, the provider's Export runs on a single-threaded UI thread, and the export dialog it
 * opens is answered by typing a temp file name and clicking Save, after which the file is read
 * back. An Application.Idle handler, registered before Export and removed after it, is what finds
 * and answers the dialog. Other tests open the dialog directly over a prepared data file to check
 * when Save is enabled, overwriting, failed saves and copying to the clipboard.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Example;
using JetBrains.Application.DataContext;
using JetBrains.Application.StdApplicationUI;
using JetBrains.Application.Threading;
using JetBrains.Application.UI.Components.UIApplication;
using JetBrains.Application.UI.Controls.Utils;
using JetBrains.Application.UI.Help;
using JetBrains.Application.UI.Progress;
using JetBrains.Application.UI.TreeBrowser;
using JetBrains.Application.UI.TreeModels;
using JetBrains.Platform.UIInteractive.Ide.TreeBrowser;
using JetBrains.Platform.UIInteractive.Ide.TreeBrowser.Exporting;
using JetBrains.Util;
using Xunit;

namespace UIInteractive.Ide.Tests
{
  /// <summary>The export provider, as the IDE calls it, and the export dialog.</summary>
  public class TreeExportTests
  {
    /// <summary>
    /// Its text is what TemporaryNodesAreLeftOutWithTheirSubtrees searches the export for, to prove
    /// the temporary node is dropped.
    /// </summary>
    private class Placeholder : ITempNodeValue
    {
      public override string ToString() => "Loading...";
    }

    /// <summary>
    /// Two spaces per level; the text export reproduces these lines exactly, plus a final newline,
    /// so this array doubles as the expected full text export.
    /// </summary>
    private static readonly string[] ourTree = {"Solution", "  App", "    Program.cs", "    Util.cs", "  Lib", "    Lib.cs", "Docs"};

    /// <summary>
    /// xUnit creates a new class instance per test, so nodes one test adds to this model, as the
    /// temporary-nodes test does, never reach another test.
    /// </summary>
    private readonly TreeFileDescriptor myDescriptor = new TreeFileDescriptor("tree", TreeFile.Parse(ourTree));
    private readonly UIApplication myApplication = new UIApplication(new ShellLocks(), new MainWindow());

    private TreeModelCellPresentationsExportProvider CreateProvider() =>
      new TreeModelCellPresentationsExportProvider(new UITaskExecutorSwitchingImplementation(), myApplication.Theming, myApplication.ShellLocks);

    /// <summary>
    /// Each selected text is looked up in the model. With no arguments the selection is empty, and
    /// the Export overload below then passes selected as false, so the whole tree is exported.
    /// </summary>
    private IDataContext CreateContext(params string[] selection) =>
      new SimpleDataContext(TreeHost.TreePanelDataRules(myDescriptor, selection.Select(text => TreeFile.Find(myDescriptor.Model, text)).ToList()), myApplication, new HelpSystem());

    /// <summary>Exports as a user does: the dialog opens and the user saves the file, which is read back.</summary>
    private string Export(ExportTreeViewFormat format, bool recursively, params string[] selection) =>
      Export(CreateContext(selection), format, selection.Length > 0, recursively);

    /// <summary>
    /// Returns the saved file's text. The caller's recursively flag decides whether selected nodes
    /// bring their subtrees.
    /// </summary>
    private string Export(IDataContext context, ExportTreeViewFormat format, bool selected, bool recursively)
    {
      // GetTempFileName already creates the file, so every export here saves over an existing
      // file.
      var target = Path.GetTempFileName();
      // Written on the UI thread and read after Ui.Run returns; the thread join in Run orders the
      // write before the read.
      string caption = null;
      Ui.Run(() =>
      {
        // Declared before it is assigned so the lambda can unsubscribe itself.
        EventHandler onIdle = null;
        onIdle = (sender, args) =>
        {
          // Idle fires repeatedly, including before the dialog exists, so the handler returns
          // until a visible export dialog is open.
          var dialog = Application.OpenForms.OfType<ExportTreeViewDialog>().FirstOrDefault(form => form.Visible);
          if (dialog == null)
            return;
          // Unsubscribing before the click keeps the handler from acting on the same dialog a
          // second time.
          Application.Idle -= onIdle;
          caption = dialog.Text;
          // The dialog's controls are reached by their field names; renaming them breaks these
          // tests.
          dialog.Controls["myFileNameTextbox"].Text = target;
          ((Button) dialog.Controls["mySaveToFileButton"]).PerformClick();
        };
        Application.Idle += onIdle;
        try
        {
          // Export is asserted to report success; it returns after the handler has filled in and
          // saved the dialog.
          Assert.True(CreateProvider().Export(context, format, selected, recursively));
        }
        finally
        {
          // Removing the handler in finally also covers an Export that throws or never shows a
          // dialog.
          Application.Idle -= onIdle;
        }
      });
      // If no dialog ever appeared, caption stays null and this fails before the file is read.
      Assert.Equal("Export tree", caption);
      return File.ReadAllText(target);
    }

    [Fact]
    public void TextExportIndentsTwoSpacesALevel()
    {
      // The trailing empty string makes Join end with a newline, because every exported line, the
      // last one included, ends in Environment.NewLine.
      var lines = new[] {"Solution", "  App", "    Program.cs", "    Util.cs", "  Lib", "    Lib.cs", "Docs", ""};
      Assert.Equal(string.Join(Environment.NewLine, lines), Export(ExportTreeViewFormat.Text, true));
    }

    [Fact]
    public void TextExportOfTheSelectionKeepsEachNodesLevel()
    {
      // Without recursion only the selected nodes appear, yet each keeps the indent of its depth:
      // App at level one gets two spaces, Lib.cs at level two gets four.
      Assert.Equal("  App" + Environment.NewLine + "    Lib.cs" + Environment.NewLine, Export(ExportTreeViewFormat.Text, false, "App", "Lib.cs"));
      Assert.Equal("  Lib" + Environment.NewLine + "    Lib.cs" + Environment.NewLine, Export(ExportTreeViewFormat.Text, true, "Lib"));
    }

    /// <summary>Gives every node the cells a, b and c.</summary>
    private class ThreeCells : ITreeViewCellPresentationsProvider
    {
      /// <summary>
      /// Three cells per node, whatever the node, so the separator between cells can be checked.
      /// </summary>
      public IPresentableItem[] GetCellPresentations(TreeModelNode node) =>
        new[] {"a", "b", "c"}.Select(text => (IPresentableItem) new PresentableItem {RichText = new JetBrains.UI.RichText.RichText(text)}).ToArray();
    }

    [Fact]
    public void TextExportSeparatesEveryCellButTheLast()
    {
      // Built from separate rules so that the cell presentations provider can be swapped for
      // ThreeCells; only Docs is selected and exported without recursion.
      var context = new SimpleDataContext(new List<IDataRule>()
        .AddRule("test", TreeModelBrowser.TREE_MODEL_DESCRIPTOR, myDescriptor)
        .AddRule("test", TreeModelBrowser.TREE_MODEL_NODES, new List<TreeModelNode> {TreeFile.Find(myDescriptor.Model, "Docs")})
        .AddRule("test", TreeModelBrowser.TREE_VIEW_CELL_PRESENTATIONS_PROVIDER, new ThreeCells()), myApplication, new HelpSystem());
      // Cells are joined with a comma and a space, with no separator after the last one.
      Assert.Equal("a, b, c" + Environment.NewLine, Export(context, ExportTreeViewFormat.Text, true, false));
    }

    [Fact]
    public void XmlExportNestsNodeElementsWithColumnAttributes()
    {
      // Each node becomes a node element nested under its parent, and its single cell becomes the
      // column0 attribute.
      var expected = @"<model>
  <node column0=""Solution"">
    <node column0=""App"">
      <node column0=""Program.cs"" />
      <node column0=""Util.cs"" />
    </node>
    <node column0=""Lib"">
      <node column0=""Lib.cs"" />
    </node>
  </node>
  <node column0=""Docs"" />
</model>";
      // The byte-order mark is stripped and both sides are normalised to "\n", so the comparison
      // does not depend on the file's preamble or the platform's newline.
      Assert.Equal(expected.Replace("\r\n", "\n"), Export(ExportTreeViewFormat.Xml, true).TrimStart('\uFEFF').Replace("\r\n", "\n"));
    }

    [Fact]
    public void XmlExportOfTheSelectionWithoutRecursionGivesEachNodeAnElement()
    {
      var expected = "<model>\n  <node column0=\"App\" />\n  <node column0=\"Lib.cs\" />\n</model>";
      Assert.Equal(expected, Export(ExportTreeViewFormat.Xml, false, "App", "Lib.cs").TrimStart('\uFEFF').Replace("\r\n", "\n"));
    }

    [Fact]
    public void TemporaryNodesAreLeftOutWithTheirSubtrees()
    {
      var app = TreeFile.Find(myDescriptor.Model, "App");
      // A temporary node under App, with a child of its own, which must disappear together with
      // it.
      var placeholder = myDescriptor.Model.AddNode(app, new Placeholder());
      myDescriptor.Model.AddNode(placeholder, "Hidden.cs");

      Assert.DoesNotContain("Loading", Export(ExportTreeViewFormat.Text, true));
      var xml = Export(ExportTreeViewFormat.Xml, true);
      Assert.DoesNotContain("Hidden", xml);
      // Splitting on "<node" gives one piece more than there are elements, so 7 means only the
      // seven original nodes were written.
      Assert.Equal(7, xml.Split(new[] {"<node"}, StringSplitOptions.None).Length - 1);
    }

    [Fact]
    public void NotApplicableWithoutTheTreePanelData()
    {
      var provider = CreateProvider();
      // The rules CreateContext supplies are enough for the provider to apply, even with an empty
      // selection.
      Assert.True(provider.IsApplicable(CreateContext(), ExportTreeViewFormat.Text));

      // Has the descriptor and nodes but no cell presentations provider; without it the provider
      // does not apply and Export reports failure.
      var withoutCells = new SimpleDataContext(new List<IDataRule>()
        .AddRule("test", TreeModelBrowser.TREE_MODEL_DESCRIPTOR, myDescriptor)
        .AddRule("test", TreeModelBrowser.TREE_MODEL_NODES, new List<TreeModelNode>()), myApplication);
      Assert.False(provider.IsApplicable(withoutCells, ExportTreeViewFormat.Text));
      Assert.False(provider.Export(withoutCells, ExportTreeViewFormat.Text, false, true));

      // The cell provider is present this time, but the descriptor is a tree view controller of
      // another kind, so the descriptor's type is checked as well.
      var otherController = new SimpleDataContext(new List<IDataRule>()
        .AddRule("test", TreeModelBrowser.TREE_MODEL_DESCRIPTOR, new TreeGridPresentableViewController())
        .AddRule("test", TreeModelBrowser.TREE_MODEL_NODES, new List<TreeModelNode>())
        .AddRule("test", TreeModelBrowser.TREE_VIEW_CELL_PRESENTATIONS_PROVIDER, new CellPresentations(myDescriptor)), myApplication);
      Assert.False(provider.IsApplicable(otherController, ExportTreeViewFormat.Text));
    }

    /// <summary>A tree view controller that is not a tree browser descriptor.</summary>
    private class TreeGridPresentableViewController : JetBrains.Application.UI.Controls.TreeView.ITreeViewController
    {
      /// <summary>
      /// Every member returns a default, null or a fixed flag; only the type of this controller
      /// matters to the test.
      /// </summary>
      public JetBrains.Application.UI.Controls.TreeGrid.FilteringMode FilteringMode => default;
      public bool SupportMultiSelection => false;
      public bool RootNodesCollapsable => false;
      public bool QuickSearchSupported => false;
      public JetBrains.Application.UI.Controls.TreeView.QuickSearchVisibilityBehavior QuickSearchVisibilityBehavior => default;
      public bool VisibilitySupported => false;
      public bool AutoExpandAllOnQuickSearch => false;
      public bool AutoExpandSingleChild => false;
      public bool UseAutoContrastFontColorForPrimaryColumn => false;
      public bool ExpandNodeInitially(TreeModelNode node) => false;
      public bool VisibilityState(TreeModelNode node) => true;
      public System.Threading.Tasks.Task<bool> PrepareQuickSearch(string text, Func<bool> checkForInterrupt) => null;
      public bool? IsQuickSearchAccepted(TreeModelNode node, string text) => null;
      public IEnumerable<JetBrains.Application.UI.Utils.HighlightedRange> GetQuickSearchHighlightings(TreeModelNode node, int column, string text, string searchText) => null;
      public IEnumerable<TreeModelNode> GetDefaultNodes(TreeModel model) => null;
    }

    /// <summary>
    /// Writes the content to a temp data file and shows the dialog modelessly on a UI thread, so
    /// the test can work its controls; the dialog is disposed once the test returns.
    /// </summary>
    private static void WithDialog(string content, Action<ExportTreeViewDialog> test)
    {
      var dataFile = Path.GetTempFileName();
      File.WriteAllText(dataFile, content);
      Ui.Run(() =>
      {
        using (var dialog = new ExportTreeViewDialog(new UIApplication(new ShellLocks(), new MainWindow()), "tree", ExportTreeViewFormat.Text, FileSystemPath.Parse(dataFile), new HelpSystem()))
        {
          dialog.Show();
          test(dialog);
        }
      });
    }

    [Fact]
    public void SaveIsEnabledOnlyForAValidFileName()
    {
      WithDialog("data", dialog =>
      {
        var fileName = dialog.Controls["myFileNameTextbox"];
        var save = dialog.Controls["mySaveToFileButton"];
        // Save starts disabled; a plain name enables it, while a name with '<' and '>' or an empty
        // name disables it again.
        Assert.False(save.Enabled);
        fileName.Text = "export.txt";
        Assert.True(save.Enabled);
        fileName.Text = "export<1>.txt";
        Assert.False(save.Enabled);
        fileName.Text = "";
        Assert.False(save.Enabled);
      });
    }

    [Fact]
    public void SaveCopiesTheDataFileOverAnExistingFile()
    {
      // The target already holds other text, which the save must replace.
      var target = Path.GetTempFileName();
      File.WriteAllText(target, "old content");
      WithDialog("exported", dialog =>
      {
        dialog.Controls["myFileNameTextbox"].Text = target;
        ((Button) dialog.Controls["mySaveToFileButton"]).PerformClick();
        // A successful save closes the dialog with an OK result.
        Assert.Equal(DialogResult.OK, dialog.DialogResult);
      });
      Assert.Equal("exported", File.ReadAllText(target));
    }

    [Fact]
    public void FailedSaveShowsTheErrorAndKeepsTheDialogOpen()
    {
      WithDialog("exported", dialog =>
      {
        // The folder is a fresh GUID under the temp path with a further subfolder, so it does not
        // exist and the save fails.
        dialog.Controls["myFileNameTextbox"].Text = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "missing", "export.txt");
        ((Button) dialog.Controls["mySaveToFileButton"]).PerformClick();
        Assert.True(dialog.Visible);
        // The failure is reported through the message box, and the dialog stays visible so the
        // user can choose another name.
        Assert.StartsWith("Error when trying to save results to file", JetBrains.Util.MessageBox.LastMessage);
      });
    }

    [Fact]
    public void CopyToClipboardPutsTheDataFilesText()
    {
      WithDialog("exported text", dialog =>
      {
        ((Button) dialog.Controls["myCopyToClipboardButton"]).PerformClick();
        // The clipboard needs a single-threaded apartment thread, which Ui.Run provides.
        Assert.Equal("exported text", Clipboard.GetText());
      });
    }
  }
}
