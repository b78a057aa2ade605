// Stand-in for the host platform, used only by the WPF views (built, not run: WPF does not run on
// Mono here): what the tree browser panel asks of its descriptor, its preview and its persistence.
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using JetBrains.Application.Settings;
using JetBrains.Application.Threading;
using JetBrains.Application.UI.ActionSystem.ActionBar;
using JetBrains.Application.UI.PopupLayout;
using JetBrains.Application.UI.TreeBrowser;
using JetBrains.Application.UI.TreeModels;
using JetBrains.Application.UI.UIAutomation;
using JetBrains.Application.UI.WindowManagement;
using JetBrains.DataFlow;
using JetBrains.IDE;
using JetBrains.ProjectModel;
using JetBrains.UI.Utils;
using Orientation = System.Windows.Forms.Orientation;

namespace JetBrains.IDE
{
  /// <summary>How navigation opens its target: in the preview tab, or in a new one.</summary>
  public enum TabOptions
  {
    UsePreviewContext,
    NewPreviewContext
  }
}

namespace JetBrains.Application.UI.WindowManagement
{
  /// <summary>The frame of a tool window's content, such as a preview.</summary>
  public class WindowFrame
  {
    public WindowFrame(IShellLocks locks)
    {
      Locks = locks;
    }

    public IShellLocks Locks { get; }
  }
}

namespace JetBrains.Application.UI.UIAutomation
{
  /// <summary>The model of a piece of UI, shown through the data template that WPF finds for it.</summary>
  public interface IAutomation
  {
  }

  public static class AutomationEx
  {
    public static UIElement CreateView(this IAutomation automation) => new ContentPresenter {Content = automation};
  }
}

namespace JetBrains.UI.Utils
{
  /// <summary>A piece of UI that is either a WPF element or a WinForms control.</summary>
  public class EitherControl
  {
    public EitherControl(UIElement element)
    {
      Element = element;
    }

    public UIElement Element { get; }
    public System.Windows.Forms.Control Control { get; }
    public bool IsWinForms => Control != null;

    public static EitherControl FromAutomation(IAutomation automation) => new EitherControl(automation.CreateView());

    public static implicit operator EitherControl(UIElement element) => new EitherControl(element);
  }
}

namespace JetBrains.Application.UI.TreeBrowser
{
  public interface IPreviewControl
  {
  }

  public interface IPreviewControlWithView : IPreviewControl
  {
    EitherControl View { get; }
  }

  public interface IPreviewControlWithViewModel : IPreviewControl
  {
    IAutomation Model { get; }
  }
}

namespace JetBrains.Application.UI.Controls.TreeView
{
  public enum PreviewSupport
  {
    NotSupported,
    VisibleByDefault,
    SupportedAlways
  }

  /// <summary>A tree view controller that shows the selected node in a preview next to the tree.</summary>
  public interface ITreeViewControllerWithPreview
  {
    PreviewSupport PreviewSupport { get; }
    IPreviewControl PreviewCreateControl(Lifetime lifetime, WindowFrame frame);
    void PreviewUpdate(IPreviewControl control, TreeModelNode node);
  }
}

namespace JetBrains.IDE.TreeBrowser
{
  /// <summary>What a tree browser must refresh: nothing, the presentation of nodes, or the whole tree.</summary>
  public enum UpdateKind
  {
    None,
    Content,
    Structure
  }

  public class UpdateEventArgs : EventArgs
  {
    public UpdateEventArgs(UpdateKind kind, bool immediate, IEnumerable<TreeModelNode> relatedNodes)
    {
      Kind = kind;
      Immediate = immediate;
      RelatedNodes = relatedNodes;
    }

    public UpdateKind Kind { get; }
    public bool Immediate { get; }
    public IEnumerable<TreeModelNode> RelatedNodes { get; }
  }

  /// <summary>Keeps the preview layout of a tree browser panel; this stand-in keeps it in memory.</summary>
  public class TreeModelBrowserPanelPersistence
  {
    private readonly Dictionary<string, object> myValues = new Dictionary<string, object>();

    public TreeModelBrowserPanelPersistence(string id, ISettingsStore settings, Solution solution)
    {
    }

    public bool LoadPreviewVisible(bool defaultValue) => Load("PreviewVisible", defaultValue);

    public void SavePreviewVisible(bool value) => myValues["PreviewVisible"] = value;

    public Orientation LoadPreviewOrientation(Orientation defaultValue) => Load("PreviewOrientation", defaultValue);

    public void SavePreviewOrientation(Orientation value) => myValues["PreviewOrientation"] = value;

    public double LoadPreviewSplitterProportion(Orientation orientation, double defaultValue) => Load("PreviewSplitterProportion." + orientation, defaultValue);

    public void SavePreviewSplitterProportion(Orientation orientation, double value) => myValues["PreviewSplitterProportion." + orientation] = value;

    private T Load<T>(string key, T defaultValue) => myValues.TryGetValue(key, out var value) ? (T) value : defaultValue;
  }

  public abstract partial class TreeModelBrowserDescriptorBase
  {
    public event EventHandler<UpdateEventArgs> UpdateRequested;

    public virtual Solution Solution => null;
    public virtual bool GuardActions => true;
    public virtual string ActionBarID => null;
    public virtual string ContextMenuID => null;
    public virtual string PreviewActionName => null;
    public virtual IAutomation SummaryAutomation => null;
    public virtual IProperty<bool> IsBusy { get; } = new Property<bool>("IsBusy");
    public virtual IProperty<double?> Progress { get; } = new Property<double?>("Progress");

    public virtual void CustomizeActionBar(IActionBar actionBar)
    {
    }

    public virtual UpdateKind NeedUpdate() => UpdateKind.None;

    public virtual void Update(UpdateKind kind)
    {
    }

    public virtual bool AcceptOccurrence(object dataValue) => true;

    public virtual bool Navigate(TreeModelNode node, PopupWindowContextSource windowContext, bool transferFocus, TabOptions tabOptions) => false;
  }
}
