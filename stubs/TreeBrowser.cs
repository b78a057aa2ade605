// Stand-in for the host platform: tree browsing and export (formats, data constants, the tree
// browser descriptor), progress indicators and the UI task executor.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;
using JetBrains.Application.DataContext;
using JetBrains.Application.Progress;
using JetBrains.Application.UI.Controls.TreeGrid;
using JetBrains.Application.UI.Controls.TreeView;
using JetBrains.Application.UI.Controls.Utils;
using JetBrains.Application.UI.TreeModels;
using JetBrains.Application.UI.Utils;
using JetBrains.DataFlow;
using JetBrains.IDE.ResultList;
using JetBrains.Util;

namespace JetBrains.Application.Progress
{
  public interface IProgressIndicator
  {
    string TaskName { get; set; }
    void Start(int units);
    void Advance(int units = 1);
    void Stop();
    IProgressIndicator CreateSubProgress();
    void CheckForInterrupt();
  }

  /// <summary>A progress indicator with no window; nothing here cancels, so CheckForInterrupt never throws.</summary>
  public class ProgressIndicator : IProgressIndicator
  {
    public string TaskName { get; set; }

    /// <summary>
    /// Start, Advance and Stop keep no count here, unlike the platform's indicator, which tracks
    /// how many of the started units are done.
    /// </summary>
    public void Start(int units)
    {
    }

    public void Advance(int units = 1)
    {
    }

    public void Stop()
    {
    }

    /// <summary>
    /// The sub-progress here is not tied to this indicator, so its advances never reach it. In the
    /// platform, a sub-progress reports into its parent.
    /// </summary>
    public IProgressIndicator CreateSubProgress() => new ProgressIndicator();

    public void CheckForInterrupt()
    {
    }
  }

  public enum TaskThreadAffinity
  {
    RequiresUI
  }

  public class TaskCancelable
  {
    public static readonly TaskCancelable Enabled = new TaskCancelable();
  }
}

namespace JetBrains.Application.UI.Progress
{
  public class UITaskExecutor
  {
    /// <summary>
    /// Runs the task at once on this thread with a new progress indicator; a failed one shows its
    /// error in a message box and gives false.
    /// </summary>
    public bool ExecuteTask(string title, TaskCancelable cancelable, Action<IProgressIndicator> task)
    {
      try
      {
        task(new ProgressIndicator {TaskName = title});
        return true;
      }
      catch (Exception e)
      {
        JetBrains.Util.MessageBox.ShowError(title + " failed: " + e.Message);
        return false;
      }
    }
  }

  public class UITaskExecutorSwitchingImplementation
  {
    public UITaskExecutor CreateExecutor(TaskThreadAffinity affinity, IWin32Window parent) => new UITaskExecutor();
  }
}

namespace JetBrains.Application.UI.TreeBrowser
{
  public class ExportTreeViewFormat
  {
    public static readonly ExportTreeViewFormat Text = new ExportTreeViewFormat(".txt", "Text files (*.txt)|*.txt");
    public static readonly ExportTreeViewFormat Xml = new ExportTreeViewFormat(".xml", "XML files (*.xml)|*.xml");
    public static readonly ExportTreeViewFormat Html = new ExportTreeViewFormat(".html", "HTML files (*.html)|*.html");

    private ExportTreeViewFormat(string extension, string fileFilter)
    {
      Extension = extension;
      FileFilter = fileFilter;
    }

    public string Extension { get; }
    public string FileFilter { get; }
  }

  public interface ITreeExporter
  {
    void PrepareData(Action afterPrepare);
    void Export(IProgressIndicator progressIndicator, Stream stream);
  }

  public interface IExportTreeProvider
  {
    int Priority { get; }
    bool IsApplicable(IDataContext context, ExportTreeViewFormat exportFormat);
    bool Export(IDataContext context, ExportTreeViewFormat exportFormat, bool onlySelection, bool recursively);
  }

  /// <summary>The actions a tree panel offers to the IDE's action system.</summary>
  public interface ITreePanelActions
  {
  }

  public static class TreeModelBrowser
  {
    public static readonly DataConstant<ITreeViewController> TREE_MODEL_DESCRIPTOR = new DataConstant<ITreeViewController>("TREE_MODEL_DESCRIPTOR");
    public static readonly DataConstant<IList<TreeModelNode>> TREE_MODEL_NODES = new DataConstant<IList<TreeModelNode>>("TREE_MODEL_NODES");
    public static readonly DataConstant<ITreeViewCellPresentationsProvider> TREE_VIEW_CELL_PRESENTATIONS_PROVIDER = new DataConstant<ITreeViewCellPresentationsProvider>("TREE_VIEW_CELL_PRESENTATIONS_PROVIDER");
    public static readonly DataConstant<ITreePanelActions> TREE_ACTIONS = new DataConstant<ITreePanelActions>("TREE_ACTIONS");
    public static readonly DataConstant<IResultListHandler> NAVIGATE_OCCURRENCE_PROVIDER = new DataConstant<IResultListHandler>("NAVIGATE_OCCURRENCE_PROVIDER");
  }
}

namespace JetBrains.Application.UI.Utils
{
  public class HighlightedRange
  {
  }
}

namespace JetBrains.Application.UI.Controls.TreeGrid
{
  public enum FilteringMode
  {
    Hide
  }
}

namespace JetBrains.Application.UI.Controls.TreeView
{
  public enum QuickSearchVisibilityBehavior
  {
    AutoVisible,
    AlwaysVisible,
    AlwaysHidden,
    QuickSearchFilterActivated,
    QuickSearchNotSupported
  }

  public partial interface ITreeViewController
  {
    FilteringMode FilteringMode { get; }
    bool SupportMultiSelection { get; }
    bool RootNodesCollapsable { get; }
    bool QuickSearchSupported { get; }
    QuickSearchVisibilityBehavior QuickSearchVisibilityBehavior { get; }
    bool VisibilitySupported { get; }
    bool AutoExpandAllOnQuickSearch { get; }
    bool AutoExpandSingleChild { get; }
    bool UseAutoContrastFontColorForPrimaryColumn { get; }
    bool ExpandNodeInitially(TreeModelNode node);
    bool VisibilityState(TreeModelNode node);
    Task<bool> PrepareQuickSearch(string text, Func<bool> checkForInterrupt);
    bool? IsQuickSearchAccepted(TreeModelNode node, string text);
    IEnumerable<HighlightedRange> GetQuickSearchHighlightings(TreeModelNode node, int column, string text, string searchText);
    IEnumerable<TreeModelNode> GetDefaultNodes(TreeModel model);
  }
}

namespace JetBrains.IDE.TreeBrowser
{
  /// <summary>Describes what a tree browser shows: its title, model and node presenter.</summary>
  public abstract partial class TreeModelBrowserDescriptorBase : ITreeViewController
  {
    public IProperty<string> Title { get; } = new Property<string>("Title");
    public abstract TreeModel Model { get; }
    public abstract StructuredPresenter<TreeModelNode, IPresentableItem> Presenter { get; }

    public virtual FilteringMode FilteringMode => FilteringMode.Hide;
    public virtual bool SupportMultiSelection => true;
    public virtual bool RootNodesCollapsable => true;
    public virtual bool QuickSearchSupported => false;
    public virtual QuickSearchVisibilityBehavior QuickSearchVisibilityBehavior => QuickSearchVisibilityBehavior.AutoVisible;
    public virtual bool VisibilitySupported => false;
    public virtual bool AutoExpandAllOnQuickSearch => false;
    public virtual bool AutoExpandSingleChild => false;
    public virtual bool UseAutoContrastFontColorForPrimaryColumn => false;
    public virtual bool ExpandNodeInitially(TreeModelNode node) => false;
    public virtual bool VisibilityState(TreeModelNode node) => true;
    public virtual Task<bool> PrepareQuickSearch(string text, Func<bool> checkForInterrupt) => Task.FromResult(true);
    public virtual bool? IsQuickSearchAccepted(TreeModelNode node, string text) => true;
    public virtual IEnumerable<HighlightedRange> GetQuickSearchHighlightings(TreeModelNode node, int column, string text, string searchText) => EmptyList<HighlightedRange>.InstanceList;
    public virtual IEnumerable<TreeModelNode> GetDefaultNodes(TreeModel model) => null;
  }
}
