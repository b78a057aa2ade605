// Stand-in for the host platform, used only by the WPF views (built, not run: WPF does not run on
// Mono here): the revised tree grid, its rows, filters and the contracts of its providers.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Windows.Controls;
using JetBrains.Application.UI.Controls.TreeGrid;
using JetBrains.Application.UI.Controls.TreeGrid.Revised;
using JetBrains.Application.UI.TreeModels.New;
using JetBrains.Application.UI.Utils.Focus;
using JetBrains.UI.Controls.TreeGrid.Revised.Filters;
using JetBrains.Util;

namespace JetBrains.Application.UI.Controls.TreeGrid.Revised
{
  /// <summary>Gives a tree grid the children of an item; the null item stands for the root.</summary>
  public interface IChildrenProvider
  {
    int FetchCount(object node);
    IEnumerable<object> FetchChildren(object node, int index, int count);
    bool HasChildren(object node);
    int IndexOf(object parent, object child);
    INotifyCollectionChanged GetChangeProvider(object node);
  }
}

namespace JetBrains.Application.UI.Utils.Focus
{
  [Flags]
  public enum FocusOptions
  {
    StopAtHugeParents = 1,
    NoFallbackToAncestors = 2
  }
}

namespace JetBrains.UI.Controls.TreeGrid.Revised.Filters
{
  /// <summary>Decides which items a tree grid shows: true shows, false hides, null hides the item but not its children.</summary>
  public interface IFilterDescriptor
  {
  }

  public class DelegateFilterDescriptor<T> : IFilterDescriptor
  {
    public DelegateFilterDescriptor(Func<T, bool?> accepts)
    {
    }
  }
}

namespace JetBrains.UI.Controls.TreeGrid.Revised
{
  public interface IParentProvider
  {
    object GetParent(object node);
  }

  /// <summary>A model that wants to know when the tree grid expands or collapses its items.</summary>
  public interface IExpandingTracker
  {
    void Expanded(object item);
    void Collapsed(object item);
  }

  /// <summary>A model that gives the tree grid its own children and parent providers.</summary>
  public interface IChildrenProviderFactory
  {
    IChildrenProvider CreateChildrenProvider();
    IParentProvider CreateParentProvider();
  }

  public enum RowPresentationMode
  {
    ScreenSize
  }

  public class TreeGridRow : Control
  {
    public object Item { get; set; }
  }

  /// <summary>A tree with columns over a live tree model; this stand-in keeps what is set on it and shows no rows.</summary>
  public class TreeGridView : Control
  {
    public TreeGridView(TreeModelUILock uiLock)
    {
      UILock = uiLock;
    }

    public TreeModelUILock UILock { get; }
    public RowPresentationMode RowPresentationMode { get; set; }
    public IExpansionProvider ExpansionProvider { get; set; }
    public IEnumerable ItemsSource { get; set; }
    public FilteringMode FilteringMode { get; set; }
    public IActionInvocator ActionInvokator { get; set; }
    public StyleSelector RowStyleSelector { get; set; }
    public Func<object, bool> FocusabilityProvider { get; set; }
    public bool AreRootsFixed { get; set; }
    public IChildrenProvider ChildrenProvider { get; set; }
    public IParentProvider ParentProvider { get; set; }
    public IFilterDescriptor Filter { get; set; }
    public object SelectedItem { get; set; }

    public event Action<object> Expanded;
    public event Action<object> Collapsed;
    public event EventHandler ChildrenChanged;
    public event EventHandler FilterInvalidated;
    public event NotifyCollectionChangedEventHandler SelectedItemsChanged;

    public IDisposable UsingAccessBrackets() => Disposable.Empty;

    public void ExpandTo(object item)
    {
    }

    public void Focus(object item, FocusOptions options)
    {
    }
  }
}
