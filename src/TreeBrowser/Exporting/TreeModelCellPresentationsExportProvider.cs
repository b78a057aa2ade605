/*
 * Shell component that exports a tree-model browser's nodes as XML, HTML or plain text built from
 * their cell presentations. IsApplicable and GetExporter both require three things in the data
 * context: the node selection, a cell presentations provider and a TreeModelBrowserDescriptorBase
 * descriptor. GetExporter picks either the selected nodes or the model's roots and wraps
 * PerformExport in a TreeExporter. For on-demand models it adds a prepare step that starts
 * evaluation. PerformExport picks a builder by format and writes to the stream it is given.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Windows.Forms;
using System.Xml;
using System.Xml.Linq;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.Application.BuildScript.Application.Zones;
using JetBrains.Application.DataContext;
using JetBrains.Application.Progress;
using JetBrains.Application.StdApplicationUI;
using JetBrains.Application.Threading;
using JetBrains.Application.UI.Components.Theming;
using JetBrains.Application.UI.Controls.TreeView;
using JetBrains.Application.UI.Controls.Utils;
using JetBrains.Application.UI.Progress;
using JetBrains.Application.UI.TreeBrowser;
using JetBrains.Application.UI.TreeModels;
using JetBrains.Application.UI.TreeModels.New;
using JetBrains.IDE.TreeBrowser;
using JetBrains.ProjectModel;
using JetBrains.TextControl;
using JetBrains.UI.StdApplicationUI;
using JetBrains.Util;
using JetBrains.Util.Concurrency;
using JetBrains.Util.Reflection;

namespace JetBrains.Platform.UIInteractive.Ide.TreeBrowser.Exporting
{
  [ShellComponent, ZoneMarker]
  public class TreeModelCellPresentationsExportProvider : ExportTreeProviderBase,
                                                   IRequire<IProjectModelZone>,
                                                   IRequire<ITextControlsZone>
  {
    /// <summary>
    /// Used only by the HTML builder.
    /// </summary>
    private readonly ITheming myTheming;

    public TreeModelCellPresentationsExportProvider([NotNull] UITaskExecutorSwitchingImplementation uiTaskExecutorSwitchingImplementation,
                                                    [NotNull] ITheming theming, [NotNull] IShellLocks locks, IMainWindow mainWindow = null)
      : base(uiTaskExecutorSwitchingImplementation, locks, mainWindow)
    {
      myTheming = theming;
    }

    /// <summary>
    /// Overrides the base default of 1.
    /// </summary>
    public override int Priority => 2;

    public override bool IsApplicable(IDataContext context, ExportTreeViewFormat exportFormat)
    {
      // GetExporter repeats these checks one by one, so it returns null in the same cases where
      // this returns false.
      return context.CheckAllNotNull(TreeModelBrowser.TREE_MODEL_DESCRIPTOR, TreeModelBrowser.TREE_MODEL_NODES, TreeModelBrowser.TREE_VIEW_CELL_PRESENTATIONS_PROVIDER) &&
        context.GetData(TreeModelBrowser.TREE_MODEL_DESCRIPTOR) is TreeModelBrowserDescriptorBase;
    }

    public override ITreeExporter GetExporter(IDataContext context, ExportTreeViewFormat exportFormat, bool onlySelection,
      bool recursively, out string title, out IWin32Window uiParent)
    {
      // The out parameters must be set on every path; null here pairs with a null exporter, as the
      // base contract requires.
      title = null;
      uiParent = null;

      var selection = context.GetData(TreeModelBrowser.TREE_MODEL_NODES);
      if (selection == null)
        return null;

      var presentableItemProvider = context.GetData(TreeModelBrowser.TREE_VIEW_CELL_PRESENTATIONS_PROVIDER);
      if (presentableItemProvider == null)
        return null;

      var treeModelDescriptor = context.GetData(TreeModelBrowser.TREE_MODEL_DESCRIPTOR) as TreeModelBrowserDescriptorBase;
      if (treeModelDescriptor == null)
        return null;

      // The title is read once, when the exporter is created.
      title = treeModelDescriptor.Title.Value;
      uiParent = null;
      // When onlySelection is false, the whole model is exported from its roots; whether children
      // follow is decided later by the recursively flag.
      var nodes = onlySelection ? selection : treeModelDescriptor.Model.Roots.ToIList();
      // Stays null for models that are not IEvaluatedOnDemandTreeModel, so TreeExporter then gets
      // no prepare step.
      Action<Action> prepare = null;
      var onDemandTreeModel = treeModelDescriptor.Model as IEvaluatedOnDemandTreeModel;
      if (onDemandTreeModel != null)
        prepare = afterPrepare => onDemandTreeModel.BeginEvaluate(null, true, afterPrepare);
      return new TreeExporter(
        (progress, output) =>
        {
          // The model is read from the captured descriptor when the export runs, not when the
          // exporter is created.
          PerformExport(treeModelDescriptor.Model, nodes, presentableItemProvider, exportFormat, output, progress, recursively);
        }, prepare);
    }

    private void PerformExport(TreeModel treeModel, IList<TreeModelNode> nodes, ITreeViewCellPresentationsProvider cellPresentationsProvider, ExportTreeViewFormat format, Stream output,
                               IProgressIndicator progress, bool recursively)
    {
      // Formats are compared with Equals; any format other than Xml or Html falls through to plain
      // text.
      if (Equals(format, ExportTreeViewFormat.Xml))
      {
        var document = new XDocument();
        var writer = new TreeModelExportXmlBuilder(document, cellPresentationsProvider);
        writer.Process(treeModel, nodes, progress, recursively);
        // The output is indented and has no XML declaration; the HTML branch uses the same
        // settings, so its XDocument is serialized by an XmlWriter too.
        var xmlWriterSettings = new XmlWriterSettings {Indent = true, OmitXmlDeclaration = true};
        // With default settings, disposing the XmlWriter flushes it but leaves the caller's output
        // stream open.
        using (var xmlWriter = XmlWriter.Create(output, xmlWriterSettings))
        document.Save(xmlWriter);
      }
      else if (Equals(format, ExportTreeViewFormat.Html))
      {
        var htmlDocument = new XDocument();
        var writer = new TreeModelExportHtmlBuilder(htmlDocument, cellPresentationsProvider, myTheming);
        writer.Process(treeModel, nodes, progress, recursively);
        var xmlWriterSettings = new XmlWriterSettings { Indent = true, OmitXmlDeclaration = true };
        using (var xmlWriter = XmlWriter.Create(output, xmlWriterSettings))
          htmlDocument.Save(xmlWriter);
      }
      else
      {
        // UTF-8 is written without a byte order mark. The StreamWriter is flushed rather than
        // disposed, because disposing it would close the caller's stream.
        var writer = new StreamWriter(output, new UTF8Encoding(false));
        var textWriter = new TreeModelExportTextBuilder(writer, cellPresentationsProvider);
        textWriter.Process(treeModel, nodes, progress, recursively);
        writer.Flush();
      }
    }
  }
}
