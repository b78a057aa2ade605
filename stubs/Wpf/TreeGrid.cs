// Stand-in for the host platform, used only by the WPF views (built, not run: WPF does not run on
// Mono here): the tree grid of the classic views, its rows, cells and columns, and the providers
// and action invocators that tree grids use.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using JetBrains.Application.UI.Controls.TreeGrid;
using JetBrains.Application.UI.Controls.TreeGrid.Revised;
using JetBrains.Threading;
using JetBrains.UI.Controls.TreeGrid.Revised;
using JetBrains.Util.Collections;

namespace JetBrains.Application.UI.Controls.TreeGrid
{
  /// <summary>Tells a tree grid which items may collapse, which may expand and which start expanded.</summary>
  public interface IExpansionProvider
  {
  }

  public class ExpansionProvider<T> : IExpansionProvider
  {
    public ExpansionProvider(Func<T, bool> isCollapsable, Func<T, bool> isExpandable, Func<T, bool> isExpandedInitially)
    {
    }
  }

  /// <summary>Runs each action at once; queued actions go to the dispatcher.</summary>
  public class DefaultActionInvocator : IActionInvocator
  {
    private readonly Dispatcher myDispatcher;

    public DefaultActionInvocator(Dispatcher dispatcher)
    {
      myDispatcher = dispatcher;
    }

    public bool TryExecute(Action action)
    {
      action();
      return true;
    }

    public void ExecuteOrQueue(Action action) => action();

    public void Queue(Action action) => myDispatcher.BeginInvoke(action);
  }

  /// <summary>Runs actions through the reentrancy guard.</summary>
  public class ReentrancyGuardedActionInvocator : IActionInvocator
  {
    private readonly ReentrancyGuard myGuard;

    public ReentrancyGuardedActionInvocator(ReentrancyGuard guard)
    {
      myGuard = guard;
    }

    public bool TryExecute(Action action) => myGuard.TryExecute("ReentrancyGuardedActionInvocator.TryExecute", action);

    public void ExecuteOrQueue(Action action) => myGuard.ExecuteOrQueue("ReentrancyGuardedActionInvocator.ExecuteOrQueue", action);

    public void Queue(Action action) => myGuard.Queue("ReentrancyGuardedActionInvocator.Queue", action);
  }
}

namespace JetBrains.Application.UI.Controls.TreeGrid.ChildrenProviders
{
  /// <summary>Gives the children of an item from delegates.</summary>
  public class ChildrenProvider<T> : IChildrenProvider
  {
    private readonly Func<T, IEnumerable<T>> myGetChildren;
    private readonly Func<T, bool> myHasChildren;

    public ChildrenProvider(Func<T, IEnumerable<T>> getChildren, Func<T, bool> hasChildren)
    {
      myGetChildren = getChildren;
      myHasChildren = hasChildren;
    }

    public int FetchCount(object node) => myGetChildren((T) node).Count();

    public IEnumerable<object> FetchChildren(object node, int index, int count) => myGetChildren((T) node).Skip(index).Take(count).Cast<object>();

    public bool HasChildren(object node) => myHasChildren((T) node);

    public int IndexOf(object parent, object child) => myGetChildren((T) parent).Cast<object>().ToList().IndexOf(child);

    public INotifyCollectionChanged GetChangeProvider(object node) => myGetChildren((T) node) as INotifyCollectionChanged;
  }

  /// <summary>Gives the parent of an item from a delegate; the null item has no parent.</summary>
  public class ParentProvider<T> : IParentProvider
  {
    private readonly Func<T, T> myGetParent;

    public ParentProvider(Func<T, T> getParent)
    {
      myGetParent = getParent;
    }

    public object GetParent(object node) => node == null ? null : (object) myGetParent((T) node);
  }
}

namespace JetBrains.UI.Controls.TreeGrid
{
  public class TreeGridItemEventArgs : EventArgs
  {
    public TreeGridItemEventArgs(object value)
    {
      Value = value;
    }

    public object Value { get; }
  }

  /// <summary>Decides which items a tree grid shows: true shows, false hides, null hides the item but not its children.</summary>
  public interface IItemFilter
  {
  }

  public class DelegateItemFilter<T> : IItemFilter
  {
    public DelegateItemFilter(Func<T, bool?> accepts)
    {
    }
  }

  public class TreeGridSelectedItems : Collection<object>
  {
    public event Action<object> Added;
    public event Action<object> Removed;
  }

  public class TreeGridColumnDefinition
  {
    public bool HasExpander { get; set; }
    public GridLength Width { get; set; }
    public bool Focusable { get; set; }
    public DataTemplate CellTemplate { get; set; }
  }

  public class TreeGridColumnDefinitionCollection : Collection<TreeGridColumnDefinition>
  {
  }

  public class TreeGridCell : ContentControl
  {
  }

  public class TreeGridRow : Control
  {
    public bool IsExpanded { get; set; }
    public bool IsSelected { get; set; }

    public event DependencyPropertyChangedEventHandler IsExpandedChanged;
    public event DependencyPropertyChangedEventHandler IsSelectedChanged;
  }

  /// <summary>A tree with columns; this stand-in keeps what is set on it and shows no rows.</summary>
  public class TreeGridView : Control
  {
    public FilteringMode FilteringMode { get; set; }
    public SelectionMode SelectionMode { get; set; }
    public IActionInvocator ActionInvocator { get; set; }
    public Func<IDisposable> AccessBrackets { get; set; }
    public StyleSelector RowStyleSelector { get; set; }
    public TreeGridSelectedItems SelectedItems { get; } = new TreeGridSelectedItems();
    public TreeGridColumnDefinitionCollection ColumnDefinitions { get; } = new TreeGridColumnDefinitionCollection();
    public IChildrenProvider ChildrenProvider { get; set; }
    public IParentProvider ParentProvider { get; set; }
    public Func<object, bool> FocusabilityProvider { get; set; }
    public IExpansionProvider ExpansionProvider { get; set; }
    public bool AreRootsFixed { get; set; }
    public int MaxTraverseDepth { get; set; }
    public bool AllowBusyIndication { get; set; }
    public bool AllowTraversing { get; set; }
    public bool IsAsynchronious { get; set; }
    public bool IsBusy { get; private set; }
    public IItemFilter Filter { get; set; }
    public IEnumerable ItemsSource { get; set; }
    public object SelectedItem { get; set; }
    public object FocusedItem { get; private set; }
    public TreeGridColumnDefinition SortColumn { get; set; }
    public ListSortDirection SortDirection { get; set; }

    public event EventHandler FocusedItemChanged;
    public event EventHandler<TreeGridItemEventArgs> Expanded;
    public event EventHandler IsBusyChanged;

    public bool IsFiltered(object item) => false;

    public bool IsInProjection(object item) => true;

    /// <summary>
    /// This stub keeps no expansion state, so IsExpanded gives false for every item even after
    /// Expand or ExpandAll, unlike a working tree grid, which reports the items it has expanded.
    /// </summary>
    public bool IsExpanded(object item) => false;

    public void Expand(object item)
    {
    }

    public void ExpandTo(object item)
    {
    }

    public void ExpandPathTo<T>(ObjectIndexPath<T> path)
    {
    }

    public void ExpandAll(int maxDepth)
    {
    }

    public void CollapseAll()
    {
    }

    public void UpdateExpansion()
    {
    }

    public void BringIntoView(object item)
    {
    }

    public void Focus(object item, bool bringIntoView, bool transferKeyboardFocus, bool allowTraversing)
    {
    }

    /// <summary>Runs the action later on the dispatcher.</summary>
    public void Schedule(Action action, bool afterLayout) => Dispatcher.BeginInvoke(action);

    public IEnumerable<T> GetProjectedItems<T>() => Enumerable.Empty<T>();

    public IEnumerable<T> GetExpandedItems<T>() => Enumerable.Empty<T>();

    public IEnumerable<TreeGridRow> GetVisibleRows() => Enumerable.Empty<TreeGridRow>();

    public IEnumerable<TreeGridRow> GetRecycledRows() => Enumerable.Empty<TreeGridRow>();

    public TreeGridRow GetRowIfVisible(object item) => null;

    public object HitItem(Point point) => null;

    public ObjectIndexPath<T> FindObjectIndexPathTo<T>(T item, int maxDepth) => null;
  }
}
