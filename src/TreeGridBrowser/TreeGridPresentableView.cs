/*
 * Shows a TreeModel as a WPF tree grid with an optional quick-search box and a busy indicator, and
 * lets an ITreeViewController decide filtering, quick search, initial expansion and whether roots
 * can collapse. When the model signals Updating, the selection, expansion, focus and check states
 * are captured in a State snapshot. When it signals Updated, the view is rebound to the new roots
 * and the snapshot is matched back onto the new nodes by their data values. Filtering first runs
 * the controller's PrepareQuickSearch on a background task and then applies the filter on the
 * dispatcher, but a generation counter drops any result that a later filter request has already
 * replaced. Check states live in a dictionary, spread down to children and up to parents, and
 * visible node presenters are refreshed through queued, coalesced reentrancy-guard actions.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.Application.DataContext;
using JetBrains.Application.Interop.NativeHook;
using JetBrains.Application.Threading;
using JetBrains.Application.Threading.SyncDispatcher;
using JetBrains.Application.UI.Actions;
using JetBrains.Application.UI.Actions.ActionManager;
using JetBrains.Application.UI.Components;
using JetBrains.Application.UI.BindableLinq.Collections;
using JetBrains.Application.UI.BindableLinq.Interfaces;
using JetBrains.Application.UI.Controls.TreeGrid;
using JetBrains.Application.UI.Controls.TreeGrid.ChildrenProviders;
using JetBrains.Application.UI.Controls.TreeView;
using JetBrains.Application.UI.Controls.Utils;
using JetBrains.Application.UI.DataContext;
using JetBrains.Application.UI.Extensions;
using JetBrains.Application.UI.PopupLayout;
using JetBrains.Application.UI.TreeBrowser;
using JetBrains.Application.UI.TreeModels;
using JetBrains.UI;
using JetBrains.UI.Controls;
using JetBrains.UI.Controls.Misc;
using JetBrains.UI.Controls.TreeGrid;
using JetBrains.UI.DataContext;
using JetBrains.UI.Extensions;
using JetBrains.UI.PopupLayout;
using JetBrains.UI.TextHighlighting;
using JetBrains.DataFlow;
using JetBrains.Threading;
using JetBrains.UI.Theming;
using JetBrains.Util;
using JetBrains.Util.Collections;
using JetBrains.Util.Logging;
using JetBrains.Util.Special;
using JetBrains.Util.Threading.Tasks;
using JetBrains.Settings.IDE.TreeGridBrowser;
using JetBrains.Application.UI.BindableLinq.Extensions;
using JetBrains.Application.UI.BindableLinq.Extensions.Leafable;

namespace JetBrains.Platform.UIInteractive.Ide.TreeGridBrowser
{
  /// <summary>
  /// The Grid has two rows, one auto-height and one star-height. The tree and the busy indicator
  /// share one cell, and the search box, when quick search is supported, takes the other.
  /// </summary>
  public class TreeGridPresentableView : Grid, IDataRuleProvider, ITreeViewCellPresentationsProvider
  {
    /// <summary>
    /// Raised once for each item added to or removed from the selection, so replacing a selection
    /// of several nodes fires it several times.
    /// </summary>
    public event EventHandler SelectedNodesChanged;
    public event EventHandler FocusedNodeChanged;
    public event MouseButtonEventHandler MouseDoubleClick;
    /// <summary>
    /// Updating and Updated bracket each model update; Updated is raised even when restoring the
    /// preserved state fails or is skipped.
    /// </summary>
    public event EventHandler Updating;
    public event EventHandler Updated;
    /// <summary>
    /// Raised after the filter is cleared, or after a prepared filter is installed on the
    /// dispatcher.
    /// </summary>
    public event EventHandler Filtered;
    /// <summary>
    /// Raised once for every node whose stored state is written, so one user toggle can fire it for
    /// many descendants and ancestors.
    /// </summary>
    public event NodeCheckedStateChangedEventHandler CheckedStateChanged;

    private void RaiseUpdating()
    {
      if (Updating != null)
        Updating(this, EventArgs.Empty);
    }

    private void RaiseUpdated()
    {
      if (Updated != null)
        Updated(this, EventArgs.Empty);
    }

    private void RaiseNodeCheckedStateChanged(TreeModelNode node, bool? previous, bool? current)
    {
      if (CheckedStateChanged != null)
        CheckedStateChanged(this, new NodeCheckedStateChangedEventArgs(node, previous, current));
    }

    private void RaiseFocusedNodeChanged()
    {
      if (FocusedNodeChanged != null)
        FocusedNodeChanged(this, EventArgs.Empty);
    }

    /// <summary>
    /// When no brackets have been assigned, the getter returns a factory for an empty disposable,
    /// so callers can always write using (AccessBrackets()).
    /// </summary>
    public Func<IDisposable> AccessBrackets
    {
      get
      {
        return myAccessBrackets ?? (() => Disposable.Empty);
      }
      set
      {
        myAccessBrackets = value;
        // The tree receives the same factory, so the view and its grid enter the same brackets.
        TreeGridView.AccessBrackets = myAccessBrackets;
      }
    }

    [Guard(Rgc.REENTRANT)]
    [CanBeNull]
    public TreeModelNode GetFocusedNode()
    {
      // Null when nothing has focus or the focused item is not a TreeModelNode.
      return TreeGridView.FocusedItem as TreeModelNode;
    }

    #region non-trivial fields

    /// <summary>
    /// Nodes whose presenters are waiting for a refresh. Every access locks on the set itself, and
    /// a non-empty set means a flush is already queued.
    /// </summary>
    readonly HashSet<TreeModelNode> myRefreshStructurePresentersScheduled = new HashSet<TreeModelNode>();
    /// <summary>
    /// Debounce delay between the last Search event from the text box and the start of filtering.
    /// </summary>
    private static readonly TimeSpan QuickSearchDelay = TimeSpan.FromSeconds(0.35);
    /// <summary>
    /// Default depth for tree traversal. It is also the depth limit State uses when it builds index
    /// paths.
    /// </summary>
    private int myMaxTraverseDepth = 5;
    /// <summary>
    /// Explicit check states only. A node missing here reads as DefaultCheckedState, and a null
    /// value marks a mixed parent.
    /// </summary>
    private readonly Dictionary<TreeModelNode, bool?> myCheckStates = new Dictionary<TreeModelNode, bool?>();

    #endregion

    private Func<IDisposable> myAccessBrackets;
    /// <summary>
    /// Set while a checked-state refresh is queued, so a burst of changes leads to only one
    /// refresh.
    /// </summary>
    private volatile bool myRefreshCheckedStatesScheduled;
    protected TreeGridView TreeGridView;
    private ITreeModelNodePresenterHost myTreeModelNodePresenterHost;
    private SearchTextBox mySearchTextBox;
    private TreeGridColumnDefinition myPrimaryColumnDefinition;
    private readonly ITreeViewController myController;
    /// <summary>
    /// Snapshot taken when the model starts updating and used up when it finishes.
    /// </summary>
    private State myPreservedState;
    /// <summary>
    /// Increases on every UpdateFilter call, so an asynchronous preparation can tell that a newer
    /// request has replaced it.
    /// </summary>
    private int myUpdateFilterAge;
    /// <summary>
    /// Node that was selected, or else focused, when filtering began. It is put back when the
    /// filter is cleared and the selection was lost.
    /// </summary>
    private TreeModelNode mySelectedBeforeFiltering;
    private TextHighlighter myTextHighlighter;
    private readonly Style myDefaultRowStyle;
    private Style mySectionRowStyle;
    private readonly IActionManager myActionManager;
    private readonly IWindowsHookManager myWindowsHookManager;

    /// <summary>
    /// Fields are assigned before Initialize, because Initialize reads the controller and the
    /// action invocator.
    /// </summary>
    public TreeGridPresentableView([NotNull] Lifetime lifetime, [NotNull] IActionInvocator actionInvocator, [NotNull] ITreeViewController controller, [NotNull] IUIApplication environment, [NotNull] IActionManager actionman, [NotNull] IWindowsHookManager hookman)
    {
      if (lifetime == null)
        throw new ArgumentNullException("lifetime");
      if (controller == null)
        throw new ArgumentNullException("controller");
      if (environment == null)
        throw new ArgumentNullException("environment");
      if (actionman == null)
        throw new ArgumentNullException("actionman");
      if (hookman == null)
        throw new ArgumentNullException("hookman");

      myActionManager = actionman;
      myWindowsHookManager = hookman;
      myLifetime = lifetime;
      myActionInvocator = actionInvocator;
      myEnvironment = environment;
      myController = controller;

      // Preserving state is on by default, so every model update keeps selection, expansion, focus
      // and checks.
      PreserveState = true;

      Initialize();

      AddHandler(GetDataRulesEventArgs.GetDataRulesEvent, new GetDataRulesEventArgs.GetDataRulesEventHandler((sender, args) =>
      {
        // Leaving Handled false lets other handlers further along the route add their own data
        // rules as well.
        args.Handled = false;
        args.DataRules.AddRange(GetDataRules());
      }));

      myEnvironment.Theming.PrepareFrameworkElement(this);
      // A theme change refreshes every realized presenter, and the subscription ends with the
      // view's lifetime.
      myEnvironment.Theming.ColorThemeChanged.Advise(myLifetime, () => InvalidateStructurePresenters());

      // Makes the view its own focus scope, so the focus inside it is tracked apart from the rest
      // of the window.
      FocusManager.SetIsFocusScope(this, true);
    }

    private void Initialize()
    {
      ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(2, GridUnitType.Star) });
      RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Auto) });
      RowDefinitions.Add(new RowDefinition { Height = new GridLength(2, GridUnitType.Star) });

      // The inner grid takes its filtering mode, selection mode and action invocator from the
      // controller. AccessBrackets here is whatever the getter returns at construction time.
      TreeGridView = new TreeGridView
      {
        FilteringMode = myController.FilteringMode,
        SelectionMode = myController.SupportMultiSelection ? SelectionMode.Extended : SelectionMode.Single,
        ActionInvocator = myActionInvocator,
        AccessBrackets = AccessBrackets,
        RowStyleSelector = new StyleSelectorDelegate((data, row) =>
        {
          // The cast assumes every row item is a TreeModelNode.
          var treeModelNode = (TreeModelNode) data;
          return SelectRowStyle(treeModelNode);
        })
      };

      TreeGridView.SelectedItems.Added += item =>
      {
        if (SelectedNodesChanged != null)
          SelectedNodesChanged(this, EventArgs.Empty);
      };

      TreeGridView.SelectedItems.Removed += item =>
      {
        if (SelectedNodesChanged != null)
          SelectedNodesChanged(this, EventArgs.Empty);
      };

      // Only the primary column shows expanders. Its width is auto and its cells cannot take
      // focus.
      myPrimaryColumnDefinition = new TreeGridColumnDefinition { HasExpander = true, Width = new GridLength(1, GridUnitType.Auto), Focusable = false };
      TreeGridView.ColumnDefinitions.Add(myPrimaryColumnDefinition);

      TreeGridView.ChildrenProvider = new ChildrenProvider<TreeModelNode>(node => node.Children, node => node.HasChildren);

      // The model supplies parents, and roots have none.
      TreeGridView.ParentProvider = new ParentProvider<TreeModelNode>(node => Model.GetNodeContainer(node));

      // Rows whose data value is a TreeSection cannot be focused, so keyboard navigation passes
      // over them.
      TreeGridView.FocusabilityProvider = data => !(((TreeModelNode) data).DataValue is TreeSection);

      // A node is expandable when roots may collapse or when it is not a root. The second delegate
      // always returns true. A node starts expanded if the controller asks for it, if it is an
      // only child with auto-expansion on, or while IsAllExpanded holds.
      TreeGridView.ExpansionProvider =
        new ExpansionProvider<TreeModelNode>(node => myController.RootNodesCollapsable || Model.GetNodeContainer(node) != null, JetFunc<TreeModelNode>.True, node => IsNodeExpandedInitially(node) || IsAllExpanded);

      // Roots are fixed exactly when the controller says they cannot collapse.
      TreeGridView.AreRootsFixed = !myController.RootNodesCollapsable;

      TreeGridView.MouseDoubleClick += OnTreeMouseDoubleClick;

      TreeGridView.InGrid(0, 1, 1, 1);

      // Passes on the depth held now; later changes go through MaxTraverseDepth.
      TreeGridView.MaxTraverseDepth = myMaxTraverseDepth;
      TreeGridView.KeyDown += OnTreeGridViewKeyDown;

      TreeGridView.FocusedItemChanged += (s, e) =>
      {
        RaiseFocusedNodeChanged();
      };

      // Expanding a node lets single-child chains beneath it open as well, when the controller
      // enables that.
      TreeGridView.Expanded += (s, e) => UpdateSingleNodeExpansion((TreeModelNode)e.Value);

      // The tree's own busy indicator is turned off. The overlay below combines its busy state
      // with IsBusy and any quick-search preparations still running.
      TreeGridView.AllowBusyIndication = false;
      Children.Add(TreeGridView);
      myBusyIndicator = new MetroBusyIndicator { VerticalAlignment = VerticalAlignment.Top }.InGrid(0, 1, 1, 1);
      Children.Add(myBusyIndicator);
      TreeGridView.IsBusyChanged += (s, e) => UpdateBusyIndication();

      // Without quick search, no search box is created and mySearchTextBox stays null.
      if (myController.QuickSearchSupported)
      {
        mySearchTextBox = new SearchTextBox().InGrid();
        mySearchTextBox.ListenKeyboardOn = TreeGridView;
        // Keystrokes reach the filter only through the debounced QueueQuickSearch.
        mySearchTextBox.Search += (s, e) => QueueQuickSearch();
        // The box hides itself only in the QuickSearchFilterActivated mode.
        mySearchTextBox.AutoHide = myController.QuickSearchVisibilityBehavior == QuickSearchVisibilityBehavior.QuickSearchFilterActivated;
        Children.Add(mySearchTextBox);

        // The box follows the tree's foreground and background, so it matches the tree under any
        // theme.
        mySearchTextBox.SetBinding(Control.ForegroundProperty, new Binding("Foreground") {Source = TreeGridView});
        mySearchTextBox.SetBinding(BackgroundProperty, new Binding("Background") {Source = TreeGridView});

        // The hide toggle appears only in the AutoVisible mode, where its state is bound to a
        // settings helper and any exception from the binding is logged.
        if (myController.QuickSearchVisibilityBehavior != QuickSearchVisibilityBehavior.AutoVisible)
          mySearchTextBox.AutoHideButtonEnabled = Visibility.Collapsed;
        else
          Logger.Catch(() => TreeGridPresentableViewSearchBoxSettingsHelper.BindAutoHide(myLifetime, myEnvironment, mySearchTextBox, SearchTextBox.AutoHideProperty));
      }

      // With visibility support, the filter runs once during construction, so hidden nodes never
      // show.
      if (myController.VisibilitySupported)
        UpdateFilter();

      {
        // Loads the XAML resources packed with this assembly to get the section row style and the
        // search box style.
        var resources = new ResourceDictionary();
        resources.BeginInit();
        resources.Source = UriHelpers.MakeUri("Src/TreeGridBrowser/TreeGridPresentableView.xaml", typeof(TreeGridPresentableView).Assembly);
        resources.EndInit();
        mySectionRowStyle = (Style) resources["SectionTreeGridRow"];
        if (mySearchTextBox != null)
          mySearchTextBox.Style = (Style) resources["TreeGridPresentableViewSearchTextBox"];

        // Every TreeModelNode content in this view is shown by a freshly created
        // TreeModelNodePresenter.
        Resources.Add(new DataTemplateKey(typeof(TreeModelNode)), new DataTemplateDelegate(CreateTreeModelNodePresenter));
      }
    }

    public bool IsAllExpanded
    {
      get
      {
        // True only while quick search is supported, auto-expand-all is enabled and the search
        // text is non-empty.
        return myController.QuickSearchSupported && myController.AutoExpandAllOnQuickSearch && !GetFilterTextOrNull().IsNullOrEmpty();
      }
    }

    /// <summary>
    /// Number of PrepareQuickSearch calls still running. Background threads change it through
    /// Interlocked.
    /// </summary>
    int myPrepareBusyIndicationInProgress;
    MetroBusyIndicator myBusyIndicator;
    bool myIsBusy;

    void UpdateBusyIndication()
    {
      // Busy if any of the three sources is busy. Example: IsBusy false, tree idle and one
      // preparation running makes the count 1, so the indicator stays on.
      myBusyIndicator.IsBusy = myIsBusy || TreeGridView.IsBusy || myPrepareBusyIndicationInProgress > 0;
    }

    public void UpdateVisibilityStates(bool updateSingleNodeExpansion = true)
    {
      UpdateFilter(updateSingleNodeExpansion);
    }

    /// <summary>
    /// The controller is asked first. Only if it declines and AutoExpandSingleChild is on does
    /// being an only child decide.
    /// </summary>
    private bool IsNodeExpandedInitially(TreeModelNode node)
    {
      if (myController.ExpandNodeInitially(node))
        return true;
      if (!myController.AutoExpandSingleChild)
        return false;
      return IsSingleChildNode(node, false);
    }

    /// <summary>
    /// Siblings are the model's roots when the node has no container. When considerFilter is false
    /// or no filter is set, the raw count must be 1; otherwise only unfiltered siblings are
    /// counted.
    /// </summary>
    private bool IsSingleChildNode(TreeModelNode node, bool considerFilter)
    {
      var parent = Model.GetNodeContainer(node);
      IBindableCollection<TreeModelNode> siblings = parent == null ? Model.RootsUnsorted : parent.ChildrenUnsorted;
      return TreeGridView.Filter == null || !considerFilter ? siblings.Count == 1 : IsSingleFilteredNode(siblings);
    }

    /// <summary>
    /// Stops at the second visible sibling. Example: siblings [a filtered, b, c] reach count 1 at b
    /// and 2 at c, so the result is false.
    /// </summary>
    private bool IsSingleFilteredNode(IEnumerable<TreeModelNode> siblings)
    {
      int count = 0;
      foreach (var sibling in siblings)
      {
        if (!TreeGridView.IsFiltered(sibling))
          ++count;
        if (count > 1)
          return false;
      }
      return count == 1;
    }

    private void UpdateFilter(bool updateSingleChildExpansion = true)
    {
      // Incremented before anything else, so any preparation still running sees itself
      // interrupted.
      ++myUpdateFilterAge;
      using (AccessBrackets())
      {
        // The filter is removed only when no visibility filtering is supported and the search text
        // is null or empty.
        if (!myController.VisibilitySupported && (!myController.QuickSearchSupported || CollectionUtil.IsNullOrEmpty(GetFilterTextOrNull())))
        {
          // The current selection is kept across the reset. If there was one, it is re-selected
          // after mySelectedBeforeFiltering is tried, so it wins over the older node.
          object item = TreeGridView.SelectedItem;
          TreeGridView.Filter = null;
          if (mySelectedBeforeFiltering != null && TreeGridView.SelectedItem == null)
          {
            TreeGridView.SelectedItem = mySelectedBeforeFiltering;
            TreeGridView.Focus(SelectedNode, true, false, TreeGridView.AllowTraversing);
          }
          mySelectedBeforeFiltering = null;
          // Expansion is recomputed once the filter is gone, so nodes that auto-expanded during
          // the search fall back to their initial expansion rules.
          TreeGridView.UpdateExpansion();
          if (item != null)
          {
            TreeGridView.SelectedItem = item;
            TreeGridView.Focus(item, true, false, TreeGridView.AllowTraversing);
          }
          if (Filtered != null)
            Filtered(this, EventArgs.Empty);
        }
        else
        {
          // Captured only when moving from unfiltered to filtered, so later keystrokes do not
          // overwrite it with nodes picked from filtered results.
          if (TreeGridView.Filter == null)
            mySelectedBeforeFiltering = (TreeModelNode) TreeGridView.SelectedItem ?? (TreeModelNode) TreeGridView.FocusedItem;

          var filteredText = GetFilterTextOrNull();
          // Null means quick search has no text box or is not supported; the visibility states still
          // filter, so it goes on to prepare as empty text.
          if (filteredText == null)
            filteredText = string.Empty;

          // Each request checks its own age. Example: age 4 is captured, the user types again and
          // the age becomes 5, so the older continuation returns without installing a filter.
          var currentUpdateFilterAge = myUpdateFilterAge;
          Func<bool> checkForInterrupt = () => currentUpdateFilterAge != myUpdateFilterAge;

          // Preparation runs on the application's task queue. Busy-indicator changes and the
          // filter are sent back to the dispatcher, because the grid may only be touched there.
          myEnvironment.Threading.Tasks.Queue(myLifetime, () =>
          {
            Interlocked.Increment(ref myPrepareBusyIndicationInProgress);
            Dispatcher.BeginInvoke(UpdateBusyIndication);
            myController.PrepareQuickSearch(filteredText, checkForInterrupt).ContinueWith(
              t =>
              {
                Interlocked.Decrement(ref myPrepareBusyIndicationInProgress);
                var quickSearchIsPrepared = t.Result;
                Dispatcher.BeginInvoke(() =>
                {
                  UpdateBusyIndication();
                  // When preparation reports not ready, only the busy state is refreshed and the
                  // old filter stays.
                  if (!quickSearchIsPrepared)
                    return;
                  if (myLifetime.IsTerminated || checkForInterrupt())
                    return;
                  // The filter keeps the text captured at request time, so it matches the age
                  // check above.
                  TreeGridView.Filter = new DelegateItemFilter<TreeModelNode>(node => IsModelNodeAccepted(node, filteredText));

                  // Single-child expansion is queued before the general expansion update, and only
                  // when the caller asked for it.
                  if (myController.AutoExpandSingleChild && updateSingleChildExpansion)
                    TreeGridView.Schedule(() => UpdateSingleNodeExpansion(), true);

                  TreeGridView.Schedule(() => TreeGridView.UpdateExpansion(), true);

                  if (Filtered != null)
                    Filtered(this, EventArgs.Empty);
                });
              });
          });
        }
      }
    }

    /// <summary>
    /// Checks each projected node without recursing, because every projected node is visited
    /// anyway.
    /// </summary>
    private void UpdateSingleNodeExpansion()
    {
      if (!myController.AutoExpandSingleChild)
        return;

      if (TreeGridView == null)
        return; // tree is not initialized yet

      foreach (TreeModelNode node in TreeGridView.GetProjectedItems<TreeModelNode>())
        UpdateSingleNodeExpansion(node, false);
    }

    /// <summary>
    /// Expands a collapsed node when it is the only visible node among its siblings and has visible
    /// children. With recursive set, it repeats for each visible child of a node that ends up
    /// expanded, so a chain of only children opens all the way down.
    /// </summary>
    private void UpdateSingleNodeExpansion(TreeModelNode node, bool recursive = true)
    {
      if (!myController.AutoExpandSingleChild)
        return;

      bool isExpanded = TreeGridView.IsExpanded(node);
      if (!isExpanded && IsSingleChildNode(node, true) && HasChildren(node, true))
      {
        TreeGridView.Expand(node);
        isExpanded = true;
      }

      if (isExpanded && recursive)
      {
        foreach (var child in node.ChildrenUnsorted)
        {
          if (TreeGridView.Filter == null || !TreeGridView.IsFiltered(child))
            UpdateSingleNodeExpansion(child);
        }
      }
    }

    private bool HasChildren(TreeModelNode node, bool considerFilter)
    {
      // With a filter in place, only children the filter lets through count.
      if (considerFilter && TreeGridView.Filter != null)
        return node.ChildrenUnsorted.Any(modelNode => !TreeGridView.IsFiltered(modelNode));
      return node.HasChildren;
    }

    [CanBeNull]
    private string GetFilterTextOrNull()
    {
      // Null when there is no search box or quick search is off; otherwise the box text, which may
      // be empty.
      return mySearchTextBox != null && myController.QuickSearchSupported ? mySearchTextBox.Text : null;
    }

    private void UpdateHighlightings()
    {
      var quickSearchText = GetFilterTextOrNull();
      // Does nothing until there is search text or an earlier highlight to undo.
      if (quickSearchText == null && myTextHighlighter == null)
        return;

      if (TreeGridView == null)
        return; // tree is not initialized yet

      // The highlighter is made once, on the first search, and then reused.
      if (myTextHighlighter == null)
        myTextHighlighter = new TextHighlighter(myLifetime, TreeGridView, myEnvironment.Theming);

      if (!string.IsNullOrEmpty(quickSearchText))
      {
        // Highlights matches inside TreeGridCell elements. Each element is mapped to its node
        // through the TreeModelNodePresenter it contains.
        myTextHighlighter.Highlight(
            new TreeModelViewHighlightingProvider(quickSearchText, myController, element =>
                                                                     {
                                                                       var presenter = element.FindDescendant<TreeModelNodePresenter>();
                                                                       return presenter == null ? null : presenter.GetPresentedNodeOrNull();
                                                                     }, element => element is TreeGridCell));
      }
      else
        myTextHighlighter.Undo();
    }

    /// <summary>
    /// Returns null when the visibility state hides the node, true when there is no quick search,
    /// and otherwise the controller's quick-search decision. Subclasses may override the acceptance
    /// rule.
    /// </summary>
    protected virtual bool? IsModelNodeAccepted(TreeModelNode modelNode, string filteredText)
    {
      bool visibilityState = !myController.VisibilitySupported || myController.VisibilityState(modelNode);
      if (!visibilityState)
        return null;

      if (!myController.QuickSearchSupported)
        return true;

      return myController.IsQuickSearchAccepted(modelNode, filteredText);
    }

    private Style SelectRowStyle(TreeModelNode treeModelNode)
    {
      if (treeModelNode.DataValue is TreeSection)
        return mySectionRowStyle;
      return myDefaultRowStyle;
    }

    public bool IsSearchMode
    {
      get
      {
        // With visibility support this is always true. Otherwise it needs quick search and
        // non-empty text, since && binds tighter than ||.
        return myController.VisibilitySupported || myController.QuickSearchSupported && !GetFilterTextOrNull().IsNullOrEmpty();
      }
    }

    private void OnTreeGridViewKeyDown(object sender, KeyEventArgs args)
    {
      try
      {
        // Space with no modifiers toggles the check marks of every selected node at once.
        if (IsCheckable && args.Key == Key.Space && Keyboard.Modifiers == ModifierKeys.None)
        {
          // The work may be queued by the reentrancy guard, but the key is marked handled at once
          // either way.
          myEnvironment.ShellLocks.ReentrancyGuard.ExecuteOrQueue("OnKeyDown.SetCheckStates", () =>
          {
            // Finds the selection's common state; mixed nodes with a null state are skipped.
            // Example: [true, true] gives true, so all are unchecked; [true, false] gives null and
            // [null, false] gives false, so all are checked.
            bool? isChecked = null;
            // Materialized once, because the selection is walked twice.
            var nodes = GetSelectedNodes().AsArray();
            foreach (var node in nodes)
            {
              var currentState = GetCheckedState(node);
              if (currentState != null && currentState != isChecked)
              {
                if (!isChecked.HasValue)
                  isChecked = currentState;
                else
                {
                  isChecked = null;
                  break;
                }
              }
            }
            var shouldCheck = !(isChecked ?? false);
            foreach (var node in nodes)
              SetCheckedState(node, shouldCheck);
          });
          args.Handled = true;
        }
      }
      catch (Exception e)
      {
        Logger.LogException(e);
      }
    }

    #region ViewModel

    [Guard(Rgc.REENTRANT)]
    public TreeModel Model
    {
      get { return (TreeModel) GetValue(ModelProperty); }
      set { SetValue(ModelProperty, value); }
    }

    /// <summary>
    /// Changing Model moves the update subscriptions over and rebinds the tree.
    /// </summary>
    public static readonly DependencyProperty ModelProperty = DependencyProperty.Register("Model", typeof(TreeModel), typeof(TreeGridPresentableView), new FrameworkPropertyMetadata((o, e) => ((TreeGridPresentableView) o).OnModelChanged(e)));

    private void OnModelChanged(DependencyPropertyChangedEventArgs args)
    {
      // Handlers come off the old model before they go on the new one, so only one model's updates
      // are followed.
      var oldModel = args.OldValue as TreeModel;
      var newModel = args.NewValue as TreeModel;
      if (oldModel != null)
      {
        oldModel.Updating -= OnModelUpdateStarted;
        oldModel.Updated -= OnModelUpdateEnded;
      }
      if (newModel != null)
      {
        newModel.Updating += OnModelUpdateStarted;
        newModel.Updated += OnModelUpdateEnded;
      }

      UpdateTreeViewItemsSource();
    }

    /// <summary>
    /// A snapshot still present here was never used by an Updated, so it is logged and replaced.
    /// Exceptions from Updating subscribers are logged and do not stop the snapshot.
    /// </summary>
    private void OnModelUpdateStarted(object sender, EventArgs e)
    {
      using (AccessBrackets())
      {
        if (myPreservedState != null)
          Logger.LogError("Previously created preserved state was not used");
        Logger.Catch(() => RaiseUpdating());
        if (myPreserveState)
          myPreservedState = State.Preserve(this);
      }
    }

    /// <summary>
    /// Rebinds to the new roots and restores the snapshot. The finally block raises Updated and
    /// drops the snapshot even on the early return when none was captured.
    /// </summary>
    private void OnModelUpdateEnded(object sender, EventArgs e)
    {
      try
      {
        using (AccessBrackets())
        {
          // Clearing first makes the tree rebuild even when Roots is the same collection instance.
          TreeGridView.ItemsSource = null;
          TreeGridView.ItemsSource = Model.Roots;
          if (myPreserveState)
          {
            if (myPreservedState == null)
            {
              Logger.LogError("Preserved state was not created");
              return;
            }
            myPreservedState.Restore();
          }
        }
      }
      finally
      {
        RaiseUpdated();
        myPreservedState = null;
      }
    }
    
    /// <summary>
    /// Holds selection, expansion and focus as index paths through the view, plus the checked and
    /// unchecked nodes. At most 100 selected and 100 expanded paths are kept.
    /// </summary>
    class State
    {
      private const int MaximumRestorableNodeQuantity = 100;
      private readonly TreeGridPresentableView myView;
      ObjectIndexPath<TreeModelNode>[] mySelectedNodeValues;
      ObjectIndexPath<TreeModelNode>[] myExpandedNodeValues;
      ObjectIndexPath<TreeModelNode> myFocusedPath;
      TreeModelNode[] myCheckedNodes;
      TreeModelNode[] myUncheckedNodes;

      /// <summary>
      /// Each capture is wrapped on its own, so a failing part is logged while the others are still
      /// saved.
      /// </summary>
      private State(TreeGridPresentableView view)
      {
        using (view.AccessBrackets())
        {
          myView = view;
          Logger.Catch("Save currently selected nodes", () => mySelectedNodeValues = view.GetSelectedNodes().Select(FindObjectIndexPath).Where(x => x != null).Take(MaximumRestorableNodeQuantity).ToArray());
          Logger.Catch("Save currently expanded nodes", () => myExpandedNodeValues = view.GetExpandedNodes().Select(FindObjectIndexPath).Where(x => x != null).Take(MaximumRestorableNodeQuantity).ToArray());
          Logger.Catch("Save checked nodes", () => myCheckedNodes = view.GetCheckedNodes().ToArray());
          Logger.Catch("Save unchecked nodes", () => myUncheckedNodes = view.GetCheckedNodes(false).ToArray());
          // Focus capture failures are dropped without logging; the path stays null when nothing
          // is focused.
          Logger.CatchIgnore(() => myFocusedPath = view.GetFocusedNode().IfNotNull(n => FindObjectIndexPath(n)));
        }
      }

      /// <summary>
      /// Path of the node as the tree sees it, up to the view's traversal depth. Null when not
      /// found or when the lookup throws.
      /// </summary>
      [CanBeNull]
      private ObjectIndexPath<TreeModelNode> FindObjectIndexPath(TreeModelNode node)
      {
        try
        {
          return myView.TreeGridView.FindObjectIndexPathTo(node, maxDepth: myView.myMaxTraverseDepth);
        }
        catch (Exception e)
        {
          Logger.LogException("Trying to find object index path in TreeGridPresentableView", e);
          return null;
        }
      }

      /// <summary>
      /// Walks from the node up to a root. At each level it finds the node's index among its
      /// siblings by comparing data values with the model's comparer, and puts the pair first, so
      /// the path runs from the root down. Example: C at index 1 under B, B at index 2 under root A
      /// at index 0 gives [(A,0),(B,2),(C,1)].
      /// </summary>
      [CanBeNull]
      private ObjectIndexPath<TreeModelNode> GetObjectIndexPathFromModel(TreeModelNode node)
      {
        var comparer = EqualityComparer.Create<TreeModelNode>((a, b) => myView.Model.EqualityComparer.Equals(a.DataValue, b.DataValue), n => myView.Model.EqualityComparer.GetHashCode(n.DataValue));
        var result = new ObjectIndexPath<TreeModelNode>();
        while (node != null)
        {
          var parent = myView.Model.GetNodeContainer(node);
          int index = parent != null ? parent.Children.IndexOf(node, comparer) : myView.Model.Roots.IndexOf(node, comparer);
          // A node whose data value is missing from its own container's children makes the whole
          // path unusable.
          if (index == -1)
          {
            Logger.LogError("TreeModel's hierarchy is broken (parent for {0}({1}) is broken)", node, node.DataValue);
            return null;
          }
          result.Insert(0, new ObjectIndexPair<TreeModelNode>(node, index));
          node = parent;
        }
        return result;
      }

      [Guard(Rgc.REENTRANT)]
      public static State Preserve(TreeGridPresentableView view)
      {
        return new State(view);
      }

      /// <summary>
      /// Order matters: children are loaded first, the tree is rebound, expansion and selection are
      /// restored, then focus, then the selection is set, then the checks, and last the pre-filter
      /// selection is remapped.
      /// </summary>
      [Guard(Rgc.REENTRANT)]
      public void Restore()
      {
        using (myView.AccessBrackets())
        {
          // Reading Children for every node that matches a recorded data value builds those
          // children before any lookup or expansion needs them.
          myExpandedNodeValues.ForEach(WarmUp);
          mySelectedNodeValues.ForEach(WarmUp);

          if (myFocusedPath != null)
            WarmUp(myFocusedPath);

          var source = myView.TreeGridView.ItemsSource;
          myView.TreeGridView.ItemsSource = null;
          myView.TreeGridView.ItemsSource = source;

          // An exact path match gives one node. Otherwise every node with the target's data value
          // is used, and if there are none, the deepest partial match is used.
          foreach (var expandedNodeValue in myExpandedNodeValues)
          {
            IList<TreeModelNode> nodes;
            if (TryFindNodeByPreservedPath(expandedNodeValue, out var nearestPreviousNode))
              nodes = new[] {nearestPreviousNode};
            else
              nodes = GetNodesByDataValue(expandedNodeValue.Target.DataValue).ToList();

            if (nodes.IsEmpty() && (nearestPreviousNode != null))
              nodes.Add(nearestPreviousNode);

            foreach (var node in nodes)
              Logger.Catch(() => RestoreExpanding(node, true, true));
          }
          // Applies the single-root and fixed-root expansion rules again on top of the restored
          // expansion.
          myView.CoerceExpanding();

          var selectedNodes = new List<TreeModelNode>();
          foreach (var selectedNodeValue in mySelectedNodeValues)
          {
            // A selected node is found by exact path, else as the first node with the same data
            // value, else as the nearest partial match.
            if (!TryFindNodeByPreservedPath(selectedNodeValue, out var nearestPreviousNode))
            {
              nearestPreviousNode = GetNodesByDataValue(selectedNodeValue.Target.DataValue).FirstOrDefault() ?? nearestPreviousNode;
            }

            if (nearestPreviousNode != null)
              selectedNodes.Add(nearestPreviousNode);
          }

          // Selected nodes get their ancestors expanded, but they are not expanded themselves.
          foreach (var node in selectedNodes)
            Logger.Catch(() => RestoreExpanding(node, true, false));

          TreeModelNode focusedNode = null;
          if (myFocusedPath != null)
          {
            if (!TryFindNodeByPreservedPath(myFocusedPath, out var nearestPreviousNode))
            {
              focusedNode = GetNodesByDataValue(myFocusedPath.Target.DataValue).FirstOrDefault() ?? nearestPreviousNode;
            }
            else
              focusedNode = nearestPreviousNode;
            
            if (focusedNode != null)
            {
              // Keyboard focus moves only if the tree already had keyboard focus inside it, so a
              // rebuild in the background does not take focus.
              var action = myView.TreeGridView.IsKeyboardFocusWithin 
                ? new Action<TreeModelNode>(n => myView.Focus(n, true, false))
                : n => myView.Focus(n, false, false);
              action(focusedNode);
            }
          }

          // When nothing selected could be restored, the focused node becomes the selection.
          myView.Select(selectedNodes.IsEmpty() && focusedNode != null ? new[] {focusedNode} : selectedNodes.AsEnumerable());

          // Checks are matched by data value to the new model's nodes. Unchecked ones are applied
          // first and checked ones last, so where propagation from both touches a node, the
          // checked pass writes last.
          myView.ResetCheckedStates();
          var checkedNodes = GetNodesByDataValues(myCheckedNodes.Select(x => x.DataValue)).ToList(); // choose the same objects available in the restored model
          var nonCheckedNodes = GetNodesByDataValues(myUncheckedNodes.Select(x => x.DataValue)).ToList(); // choose the same objects available in the restored model

          foreach (var nonCheckedNode in nonCheckedNodes)
            myView.SetCheckedState(nonCheckedNode, false);

          foreach (var checkedNode in checkedNodes)
            myView.SetCheckedState(checkedNode, true);

          // update myView.mySelectedBeforeFiltering to the same object available in the restored model
          if (myView.mySelectedBeforeFiltering != null)
            myView.mySelectedBeforeFiltering = GetNodesByDataValue(myView.mySelectedBeforeFiltering.DataValue).FirstOrDefault();
        }
      }

      /// <summary>
      /// The path is rebuilt from the model; nothing happens when the hierarchy cannot be walked.
      /// </summary>
      private void RestoreExpanding(TreeModelNode node, bool expandPathTo, bool expandTarget)
      {
        var path = GetObjectIndexPathFromModel(node);
        if (path == null)
          return;
        if (expandPathTo)
          myView.TreeGridView.ExpandPathTo(path);
        if (expandTarget)
          myView.TreeGridView.Expand(path.Target);
      }

      private bool TryFindNodeByPreservedPath(ObjectIndexPath<TreeModelNode> preservedPath, out TreeModelNode nearestNode)
      {
        // An empty path is refused. The search starts among the roots, whose parent is null.
        if (preservedPath.Count == 0)
          throw new ArgumentException("Invalid path to a node");

        int nearestNodePathIndex;
        return TryFindNodeByPreservedPathInSubtree(null, preservedPath, 0, out nearestNode, out nearestNodePathIndex);
      }

      /// <summary>
      /// Candidates at this level are model nodes whose data value equals this path segment and
      /// whose Parent is the given subtree root. The last segment returns the first candidate.
      /// Otherwise the first full match found by recursion wins, or else the deepest partial match
      /// is kept. Example: path [A,B,C] where C is gone fails at level 2, records B at level 1, and
      /// returns false with B as nearest.
      /// </summary>
      private bool TryFindNodeByPreservedPathInSubtree(TreeModelNode subtreeRootNode, ObjectIndexPath<TreeModelNode> preservedPath, int startPathIndex, out TreeModelNode nearestNode, out int nearestNodePathIndex)
      {
        nearestNode = null;
        nearestNodePathIndex = -1;

        var childWithEqualDataValue = myView.Model.GetNodes(preservedPath[startPathIndex].Object.DataValue).Where(n => object.Equals(n.Parent, subtreeRootNode)).ToList();
        if (childWithEqualDataValue.IsEmpty())
          return false;

        if (startPathIndex == preservedPath.Count - 1)
        {
          nearestNode = childWithEqualDataValue.First();
          nearestNodePathIndex = startPathIndex;
          return true;
        }

        foreach (var node in childWithEqualDataValue)
        {
          if (TryFindNodeByPreservedPathInSubtree(node, preservedPath, startPathIndex + 1, out var childNode, out var childNodePathIndex))
          {
            nearestNode = childNode;
            nearestNodePathIndex = childNodePathIndex;
            return true;
          }
          if (childNode != null && childNodePathIndex > nearestNodePathIndex)
          {
            nearestNode = childNode;
            nearestNodePathIndex = childNodePathIndex;
          }
        }

        // No deeper partial match was found, so the first candidate at this level is the nearest
        // one.
        if (nearestNode == null)
        {
          nearestNode = childWithEqualDataValue.First();
          nearestNodePathIndex = startPathIndex;
        }

        return false;
      }

      private void WarmUp(ObjectIndexPath<TreeModelNode> path)
      {
        // Only data values are used here; the stored indices play no part in warming up.
        path.ForEach(x => GetNodesByDataValue(x.Object.DataValue).ForEach(y => { _ = y.Children; } ));
      }

      private IEnumerable<TreeModelNode> GetNodesByDataValue(object dataValue)
      {
        // Materialized and de-duplicated, so callers can walk it more than once.
        return myView.Model.GetNodes(dataValue).Distinct().ToList();
      }

      /// <summary>
      /// Joins the matches for all values, removing nodes that several values share.
      /// </summary>
      private IEnumerable<TreeModelNode> GetNodesByDataValues(IEnumerable<object> dataValues)
      {
        var result = new List<TreeModelNode>();
        foreach (var dataValue in dataValues)
        {
          result.AddRange(GetNodesByDataValue(dataValue));
        }
        return result.Distinct();
      }
    }

    [Guard(Rgc.REENTRANT)]
    private void UpdateTreeViewItemsSource()
    {
      // Does nothing until both Presenter and Model are set.
      if (Presenter == null || Model == null)
        return; // early startup

      using (AccessBrackets())
      {
        TreeGridView.ItemsSource = null;
        TreeGridView.ItemsSource = Model.Roots;

        // The primary column gets the presenter template, then the controller's default nodes are
        // selected.
        PrimaryColumnDefinition.CellTemplate = new DataTemplateDelegate(CreateTreeModelNodePresenter);
        SelectDefaultNodes();
      }
    }

    [Guard(Rgc.REENTRANT)]
    private void CoerceExpanding()
    {
      // A single root with children is expanded when single-child auto-expansion is on, and every
      // root is expanded when roots cannot collapse.
      if (myController.AutoExpandSingleChild && Model.Roots.Count == 1 && Model.Roots[0].HasChildren)
        Expand(Model.Roots[0]);
      if (!myController.RootNodesCollapsable)
        Model.Roots.ForEach(Expand);
    }

    [Guard(Rgc.REENTRANT)]
    private void SelectDefaultNodes()
    {
      // A null result from the controller leaves the selection as it is.
      var nodesToSelect = myController.GetDefaultNodes(Model);
      if (nodesToSelect == null)
        return;
      var array = nodesToSelect as TreeModelNode[] ?? nodesToSelect.ToArray();
      // Each default node's ancestors are expanded first, so the nodes exist as rows before focus
      // and selection.
      foreach (TreeModelNode node in array)
        TreeGridView.ExpandTo(node);
      var focusedNode = array.FirstOrDefault();
      // The first default node is brought into view, and takes keyboard focus only if the tree
      // already has it.
      if (focusedNode != null)
        TreeGridView.Focus(focusedNode, true, TreeGridView.IsKeyboardFocused, true);
      Select(array);
    }

    #endregion
    #region Node presentation

    [Guard(Rgc.REENTRANT)]
    public StructuredPresenter<TreeModelNode, IPresentableItem> Presenter
    {
      get { return (StructuredPresenter<TreeModelNode, IPresentableItem>) GetValue(PresenterProperty); }
      set { SetValue(PresenterProperty, value); }
    }

    /// <summary>
    /// Changing the presenter refreshes every realized node presenter.
    /// </summary>
    public static readonly DependencyProperty PresenterProperty = DependencyProperty.Register("Presenter", typeof(StructuredPresenter<TreeModelNode, IPresentableItem>), typeof(TreeGridPresentableView), new FrameworkPropertyMetadata((o, e) => ((TreeGridPresentableView) o).OnPresenterChanged(e)));

    private void OnPresenterChanged(DependencyPropertyChangedEventArgs args)
    {
      InvalidateStructurePresenters();
    }

    public IActionInvocator ActionInvocator
    {
      get { return myActionInvocator; }
    }

    public ITreeModelNodePresenterHost TreeModelNodePresenterHost
    {
      get
      {
        // Created on first use and shared by every node presenter built afterwards.
        return myTreeModelNodePresenterHost ?? (myTreeModelNodePresenterHost = new TreeModelNodePresenterHost(myActionInvocator));
      }
    }

    public bool IsCheckable
    {
      get { return (bool) GetValue(IsCheckableProperty); }
      set { SetValue(IsCheckableProperty, value); }
    }

    /// <summary>
    /// Changing checkability calls the core refresh directly, so turning it off still refreshes the
    /// checkboxes.
    /// </summary>
    public static readonly DependencyProperty IsCheckableProperty = DependencyProperty.Register("IsCheckable", typeof(bool), typeof(TreeGridPresentableView), new FrameworkPropertyMetadata(false, (s, e) => ((TreeGridPresentableView) s).OnIsCheckableChanged(e)));

    private void OnIsCheckableChanged(DependencyPropertyChangedEventArgs args)
    {
      InvalidateCheckedStatePresentaionsCore();
    }

    public bool DefaultCheckedState
    {
      get { return (bool) GetValue(DefaultCheckedStateProperty); }
      set { SetValue(DefaultCheckedStateProperty, value); }
    }

    /// <summary>
    /// Defaults to true, and applies to every node without an explicit entry.
    /// </summary>
    public static readonly DependencyProperty DefaultCheckedStateProperty = DependencyProperty.Register("DefaultCheckedState", typeof(bool), typeof(TreeGridPresentableView), new FrameworkPropertyMetadata(true, (s, e) => ((TreeGridPresentableView) s).OnDefaultCheckStateChanged(e)));

    private void OnDefaultCheckStateChanged(DependencyPropertyChangedEventArgs args)
    {
      InvalidateCheckedStatePresentaions();
    }

    public bool? GetCheckedState(TreeModelNode node)
    {
      // Returns the stored value, which may be null for a mixed parent, or the default.
      return myCheckStates.TryGetValue(node, DefaultCheckedState);
    }

    public void ResetCheckedStates()
    {
      myCheckStates.Clear();
      InvalidateCheckedStatePresentaions();
    }

    /// <summary>
    /// Stores the state, then pushes it down to descendants, then recomputes ancestors. Nothing
    /// happens if the node already held this exact state explicitly.
    /// </summary>
    public void SetCheckedState(TreeModelNode node, bool checkState)
    {
      using (AccessBrackets())
      {
        if (!SetCheckedStateCore(node, checkState))
          return;
        SetChildrenCheckedState(node, checkState);
        SetParentCheckedState(node, checkState);
        InvalidateCheckedStatePresentaions();
      }
    }

    /// <summary>
    /// Returns false only when the node already held the same state explicitly. An unseen node is
    /// always stored, even at the default. Example: default true, set true on a new node gives an
    /// entry, an event with (true, true) and a true result.
    /// </summary>
    private bool SetCheckedStateCore(TreeModelNode node, bool? checkState)
    {
      bool? currentState;
      var found = myCheckStates.TryGetValue(node, out currentState);
      if (!found)
        currentState = DefaultCheckedState;
      if (found && currentState == checkState)
        return false;
      if (found)
        myCheckStates[node] = checkState;
      else
        myCheckStates.Add(node, checkState);
      RaiseNodeCheckedStateChanged(node, currentState, checkState);
      return true;
    }

    /// <summary>
    /// Goes only into children whose state actually changed, so a child already explicitly in this
    /// state stops the descent below it.
    /// </summary>
    private void SetChildrenCheckedState(TreeModelNode node, bool checkState)
    {
      if (!node.HasChildren)
        return;
      foreach (var child in node.ChildrenUnsorted)
      {
        if (!SetCheckedStateCore(child, checkState))
          continue;
        SetChildrenCheckedState(child, checkState);
      }
    }

    /// <summary>
    /// The container takes the same state when all its other children match it, otherwise null for
    /// mixed. A null state goes up unchanged without scanning. Example: siblings true, true and the
    /// node set to false give a null parent.
    /// </summary>
    private void SetParentCheckedState(TreeModelNode modelNode, bool? state)
    {
      var container = Model.GetNodeContainer(modelNode);
      if (container == null)
        return;
      var parentState = state;
      if (state != null)
      {
        foreach (var child in container.ChildrenUnsorted)
        {
          if (child == modelNode)
            continue;
          var checkedState = GetCheckedState(child);
          if (checkedState != parentState)
          {
            parentState = null;
            break;
          }
        }
      }
      SetCheckedStateCore(container, parentState);
      // Runs again for the container, all the way up to a root.
      SetParentCheckedState(container, parentState);
    }

    public IEnumerable<TreeModelNode> GetCheckedNodes(bool? requiredCheckState = true)
    {
      // Only explicit entries are returned, so nodes left at the default are missing. Passing null
      // returns the mixed nodes.
      return myCheckStates.Where(x => x.Value == requiredCheckState).Select(pair => pair.Key);
    }

    #endregion

    #region Visuals

    public SelectionMode SelectionMode
    {
      get
      {
        return TreeGridView.SelectionMode;
      }
      set
      {
        TreeGridView.SelectionMode = value;
      }
    }

    [Guard(Rgc.REENTRANT)]
    public IEnumerable<IDataRule> GetDataRules()
    {
      // The selected-node list is taken when the rules are built, while the popup context source
      // is made only when asked for.
      return DataRules
        .AddRule("TreeGridPresentableView", TreeModelBrowser.TREE_VIEW_CELL_PRESENTATIONS_PROVIDER, this)
        .AddRule("TreeGridPresentableView", TreeModelBrowser.TREE_MODEL_DESCRIPTOR, myController)
        .AddRule("TreeGridPresentableView", TreeModelBrowser.TREE_MODEL_NODES, TreeGridView.SelectedItems.OfType<TreeModelNode>().ToList())
        .AddRule("TreeGridPresentableView", UIDataConstants.PopupWindowContextSource, ctx => TreeGridView == null ? null : CreateWindowContextSource())
        ;
    }

    public bool IsAsynchronous
    {
      get { return TreeGridView.IsAsynchronious; }
      set { TreeGridView.IsAsynchronious = value; }
    }

    public bool IsBusy
    {
      get { return myIsBusy; }
      set
      {
        myIsBusy = value;
        UpdateBusyIndication();
      }
    }

    /// <summary>
    /// Turning preservation off drops any pending snapshot, so the next Updated restores nothing.
    /// </summary>
    public bool PreserveState
    {
      get { return myPreserveState; }
      set
      {
        myPreserveState = value;
        if (!myPreserveState)
          myPreservedState = null;
      }
    }

    private bool myPreserveState;

    public TreeGridColumnDefinitionCollection ColumnsDefinitions
    {
      get { return TreeGridView.ColumnDefinitions; }
    }

    public TreeGridColumnDefinition PrimaryColumnDefinition
    {
      get { return myPrimaryColumnDefinition; }
    }

    [Guard(Rgc.REENTRANT)]
    public TreeGridColumnDefinition SortColumn
    {
      get
      {
        return TreeGridView.SortColumn;
      }
      set
      {
        TreeGridView.SortColumn = value;
      }
    }

    public ListSortDirection SortDirection
    {
      get
      {
        return TreeGridView.SortDirection;
      }
      set
      {
        TreeGridView.SortDirection = value;
      }
    }

    #endregion
    #region Actions

    [Guard(Rgc.REENTRANT)]
    public IEnumerable<TreeModelNode> GetSelectedNodes(bool performPendedActions = true)
    {
      // A lazy cast over the live selection collection.
      return TreeGridView.SelectedItems.Cast<TreeModelNode>();
    }

    [Guard(Rgc.REENTRANT)]
    public IEnumerable<TreeModelNode> GetExpandedNodes()
    {
      return TreeGridView.GetExpandedItems<TreeModelNode>();
    }

    [Guard(Rgc.REENTRANT)]
    public IEnumerable<TreeModelNode> GetFilteredNodes()
    {
      // The nodes the tree currently projects, which depends on the active filter.
      return TreeGridView.GetProjectedItems<TreeModelNode>();
    }

    [Guard(Rgc.REENTRANT)]
    public void ExpandTo(TreeModelNode node)
    {
      TreeGridView.ExpandTo(node);
    }

    [Guard(Rgc.REENTRANT)]
    public void Expand(TreeModelNode node)
    {
      TreeGridView.Expand(node);
    }

    public void BringIntoView(TreeModelNode node)
    {
      TreeGridView.BringIntoView(node);
    }

    #endregion
    #region Node presentation: implementation

    private UIElement CreateTreeModelNodePresenter()
    {
      // Falls back to the default structured presenter. The check-state accessors are passed in,
      // so a checkbox click in a cell goes through the same propagation as the Space key.
      return new TreeModelNodePresenter(myLifetime, myEnvironment.ShellLocks, Presenter ?? StructuredPresenter<TreeModelNode, IPresentableItem>.Default, myController.UseAutoContrastFontColorForPrimaryColumn, myActionInvocator, TreeModelNodePresenterHost, AccessBrackets, IsCheckable, GetCheckedState, SetCheckedState) { Margin = new Thickness(2) };
    }

    [CanBeNull]
    private TreeModelNodePresenter GetPresenterIfVisible(TreeModelNode node)
    {
      var row = TreeGridView.GetRowIfVisible(node);
      if (row == null)
        return null;
      return row.FindDescendant<TreeModelNodePresenter>();
    }

    public void InvalidateCheckedStatePresentaions()
    {
      // No-op while the view is not checkable.
      if (!IsCheckable)
        return;
      InvalidateCheckedStatePresentaionsCore();
    }

    public void InvalidateCheckedStatePresentaionsCore()
    {
      // The flag is cleared when the queued action starts, so changes made during the refresh
      // queue another one.
      if (myRefreshCheckedStatesScheduled)
        return;
      myRefreshCheckedStatesScheduled = true;
      myEnvironment.ShellLocks.ReentrancyGuard.Queue("TreeGridPresentableView.InvalidateCheckedStatePresentaions", () =>
      {
        myRefreshCheckedStatesScheduled = false;
        Logger.Catch(() => RefreshStructurePresentersCore(presenters => presenters.ForEach(x => x.UpdateCheckedState())));
      });
    }

    /// <summary>
    /// With no nodes, every realized presenter is refreshed, now or queued. Otherwise nodes build
    /// up in the set, and only the call that found it empty queues the flush.
    /// </summary>
    public void InvalidateStructurePresenters(IEnumerable<TreeModelNode> nodes = null)
    {
      if (nodes == null)
      {
        myEnvironment.ShellLocks.ReentrancyGuard.ExecuteOrQueue("TreeGridPresentableView.InvalidateStructurePresenters.AllNodes", () => { Logger.Catch(() => RefreshStructurePresentersCore(EnumeratePresenters)); });
        return;
      }
      bool enqueue;
      lock (myRefreshStructurePresentersScheduled)
      {
        enqueue = myRefreshStructurePresentersScheduled.Any();
        myRefreshStructurePresentersScheduled.AddRange(nodes);
      }
      if (enqueue) return;
      myEnvironment.ShellLocks.ReentrancyGuard.ExecuteOrQueue("TreeGridPresentableView.InvalidateStructurePresenters", () =>
      {
        IEnumerable<TreeModelNode> nodesToUpdate;
        // Takes a snapshot and clears the set under the lock, so nodes added after this point
        // queue a new flush.
        lock (myRefreshStructurePresentersScheduled)
        {
          nodesToUpdate = myRefreshStructurePresentersScheduled.ToArray();
          myRefreshStructurePresentersScheduled.Clear();
        }
        Logger.Catch(() => RefreshStructurePresentersCore(EnumeratePresenters, nodesToUpdate));
      });
    }

    /// <summary>
    /// Every presenter in the row is invalidated and queued for an update. The primary column's
    /// presenter also receives the current Presenter.
    /// </summary>
    private void EnumeratePresenters(IEnumerable<TreeModelNodePresenter> presenterEnumeration)
    {
      var presenters = presenterEnumeration.ToArray();
      foreach (TreeModelNodePresenter presenter in presenters)
      {
        presenter.InvalidateContent();
        presenter.QueueContentUpdate();
      }

      var primaryNodePresenter = TryGetPrimaryNodePresenter(presenters);
      if (primaryNodePresenter != null)
        primaryNodePresenter.StructuredPresenter = Presenter;
    }

    [CanBeNull]
    private TreeModelNodePresenter TryGetPrimaryNodePresenter(TreeModelNodePresenter[] presenters)
    {
      // The match is trusted only when the row has exactly one presenter per column, taken in
      // column order. A missing primary column or bad index gives null.
      if (presenters.Length != ColumnsDefinitions.Count)
        return null;
      int primaryColumnDefinitionIndex = ColumnsDefinitions.IndexOf(PrimaryColumnDefinition);
      try
      {
        return presenters[primaryColumnDefinitionIndex];
      }
      catch
      {
        return null;
      }
    }

    private void RefreshStructurePresentersCore(Action<IEnumerable<TreeModelNodePresenter>> action, IEnumerable<TreeModelNode> nodes = null)
    {
      try
      {
        var set = nodes != null ? new HashSet<TreeModelNode>(nodes) : null;
        // Recycled rows are included so they do not show stale content when reused.
        var rows = TreeGridView.GetVisibleRows().Concat(TreeGridView.GetRecycledRows());
        foreach (TreeGridRow row in rows)
        {
          // With a node set given, rows whose data context is not in it are skipped.
          if (set != null && !set.Contains(row.DataContext as TreeModelNode))
            continue;
          var presenters = row.FindDescendants<TreeModelNodePresenter>();
          if (presenters != null)
            action(presenters);
        }
      }
      catch (Exception e)
      {
        Logger.LogException(e);
      }
    }

    private void QueueQuickSearch()
    {
      if (!myController.QuickSearchSupported)
        return;
      // Made on first use and bound to the view's lifetime. Search events that come close together
      // are grouped, and OnQuickSearch runs once after the delay.
      if (mySearchGroupingEvent == null)
      {
        mySearchGroupingEvent = myEnvironment.ShellLocks.CreateGroupingEvent(myLifetime, "QueueQuickSearch", QuickSearchDelay, OnQuickSearch);
      }
      mySearchGroupingEvent.FireIncoming();
    }

    private void OnQuickSearch()
    {
      // The filter is applied asynchronously, while highlighting is updated at once.
      UpdateFilter();
      UpdateHighlightings();
    }

    public TreeModelNode HitNode(Point mousePoint)
    {
      // Turns the point from this grid's coordinates into the tree's. Null when it does not hit a
      // node.
      Point point = TranslatePoint(mousePoint, TreeGridView);
      return TreeGridView.HitItem(point) as TreeModelNode;
    }

    GroupingEvent mySearchGroupingEvent;
    private readonly Lifetime myLifetime;
    private readonly IActionInvocator myActionInvocator;
    private readonly IUIApplication myEnvironment;

    private void OnTreeMouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
      // Subscribers are called through the action invocator rather than straight from the mouse
      // event.
      ActionInvocator.ExecuteOrQueue(() =>
      {
        if (MouseDoubleClick != null)
          MouseDoubleClick(this, e);
      });
    }

    [Guard(Rgc.REENTRANT)]
    public void ExpandAll()
    {
      // int.MaxValue removes any practical depth limit.
      TreeGridView.ExpandAll(int.MaxValue);
    }

    [Guard(Rgc.REENTRANT)]
    public void CollapseAll()
    {
      TreeGridView.CollapseAll();
    }

    [Guard(Rgc.REENTRANT)]
    public TreeModelNode SelectedNode
    {
      get
      {
        return TreeGridView.SelectedItem as TreeModelNode;
      }
    }

    public int MaxTraverseDepth
    {
      get { return myMaxTraverseDepth; }
      set
      {
        // Stored even before the tree exists. Index paths in State also use this value.
        myMaxTraverseDepth = value;
        if (TreeGridView != null)
          TreeGridView.MaxTraverseDepth = myMaxTraverseDepth;
      }
    }

    [Guard(Rgc.REENTRANT)]
    public void Focus(TreeModelNode node, bool transferKeyboardFocus, bool bringIntoView = true)
    {
      // The bringIntoView and transferKeyboardFocus arguments are swapped into the order the inner
      // tree expects.
      TreeGridView.Focus(node, bringIntoView, transferKeyboardFocus, true);
    }

    [Guard(Rgc.REENTRANT)]
    public void Select(TreeModelNode node)
    {
      TreeGridView.SelectedItem = node;
    }

    [Guard(Rgc.REENTRANT)]
    public void Select(IEnumerable<TreeModelNode> nodes)
    {
      // Replaces the whole selection rather than adding to it.
      TreeGridView.SelectedItems.Clear();
      TreeGridView.SelectedItems.AddRange(nodes);
    }

    [Guard(Rgc.REENTRANT)]
    public IPresentableItem[] GetCellPresentations(TreeModelNode treeModelNode)
    {
      // Builds one presentable item through Presenter, with the node's current expanded, selected
      // and focused flags, and returns it as a one-element array.
      using (AccessBrackets())
      {
        var presentableItem = new PresentableItem();
        bool isSelected = TreeGridView.SelectedItems.Contains(treeModelNode);
        bool isFocused = ReferenceEquals(TreeGridView.FocusedItem, treeModelNode);
        bool isExpanded = TreeGridView.GetExpandedItems<object>().Contains(treeModelNode);

        Presenter.UpdateItem(treeModelNode, presentableItem, new PresentationState { Expanded = isExpanded, Selected = isSelected, Focused = isFocused });
        return new IPresentableItem[]
        {
          presentableItem
        };
      }
    }

    public void SetCustomSearchBoxLabel(string text)
    {
      mySearchTextBox.LabelText = text;
    }

    public bool IsInProjection(TreeModelNode node)
    {
      return TreeGridView.IsInProjection(node);
    }

    [NotNull]
    public PopupWindowContextSource CreateWindowContextSource()
    {
      // Without a tree, popups open at the mouse position.
      if (TreeGridView == null)
        return new PopupWindowContextSource(lt => new MousePositionPopupWindowContext(lt));

      return new PopupWindowContextSource(lt => new TreeGridPresentableViewPopupWindowContext(lt, this, myActionManager, myWindowsHookManager));
    }

    #endregion

    /// <summary>
    /// Places popups next to the presenter of the focused row, else the selected row, else at the
    /// mouse.
    /// </summary>
    private class TreeGridPresentableViewPopupWindowContext : PopupWindowContext
    {
      private readonly TreeGridPresentableView myTreeGridPresentableView;
      private readonly IWindowsHookManager myWindowsHookManager;

      public TreeGridPresentableViewPopupWindowContext(Lifetime lifetime, TreeGridPresentableView treeGridPresentableView, IActionManager actionManager, IWindowsHookManager hookManager)
        : base(lifetime, actionManager)
      {
        myTreeGridPresentableView = treeGridPresentableView;
        myWindowsHookManager = hookManager;
      }

      public override IPopupLayouter CreateLayouter(Lifetime lifetime)
      {
        var source = myTreeGridPresentableView.TreeGridView;
        // Only rows that are currently realized can act as anchors.
        var treeGridRow = !ReferenceEquals(source.FocusedItem, null) ? source.GetRowIfVisible(source.FocusedItem) : null;
        treeGridRow = treeGridRow ?? (!ReferenceEquals(source.SelectedItem, null) ? source.GetRowIfVisible(source.SelectedItem) : null);
        var anchor = treeGridRow != null ? treeGridRow.FindDescendant<TreeModelNodePresenter>() : null;

        IAnchoringRect anchoringRect;
        if (anchor != null)
          anchoringRect = new AvalonAnchoringRect(lifetime, anchor, myWindowsHookManager);
        else
          anchoringRect = StaticAnchoringRect.FromCurrentMousePosition(lifetime);

        // Docks the popup below the anchor, or above it when there is no room below.
        return new DockingLayouter(lifetime, anchoringRect, Anchoring2D.AnchorBottomOrTop);
      }
    }
  }
}
