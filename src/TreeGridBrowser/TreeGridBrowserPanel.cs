/*
 * Shows a descriptor's tree model in a WPF grid, with an optional action bar above it and an
 * optional preview pane to its right or below it, separated by a splitter. The constructor loads
 * the saved preview visibility, orientation and splitter proportion, then UpdateLayout builds the
 * child controls once and places them in the grid, and UpdateTree binds the model and presenter.
 * Update requests from the descriptor are merged into UpdatePending by CalculateUpdateKind and
 * applied by PerformUpdate. Selection changes, preview resizes and content updates queue grouped,
 * delayed work. Navigation, occurrence stepping and preview sync run inside UsingAccessBrackets,
 * which takes the shell read lock only at the outermost nesting level.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using JetBrains.Annotations;
using JetBrains.Application.DataContext;
using JetBrains.Application.Interop.NativeHook;
using JetBrains.Application.ResultList;
using JetBrains.Application.UI.Actions;
using JetBrains.Application.UI.ActionSystem.ActionBar;
using JetBrains.Application.UI.Components;
using JetBrains.Application.UI.Controls.TreeGrid;
using JetBrains.Application.UI.Controls.TreeView;
using JetBrains.Application.UI.Controls.Utils;
using JetBrains.Application.UI.DataContext;
using JetBrains.Application.UI.PopupLayout;
using JetBrains.Application.UI.TreeBrowser;
using JetBrains.Application.UI.TreeModels;
using JetBrains.Application.UI.UIAutomation;
using JetBrains.Application.UI.WindowManagement;
using JetBrains.DataFlow;
using JetBrains.IDE;
using JetBrains.IDE.ResultList;
using JetBrains.IDE.TreeBrowser;
using JetBrains.Platform.UIInteractive.Ide.ResultList;
using JetBrains.Threading;
using JetBrains.UI.ActionSystem.ActionBar;
using JetBrains.UI.Anchoring2DRevised;
using JetBrains.UI.Controls.TreeGrid;
using JetBrains.UI.DataContext;
using JetBrains.UI.DataContext.AvalonIntegration;
using JetBrains.UI.Extensions;
using JetBrains.UI.PopupLayout;
using JetBrains.UI.Utils;
using JetBrains.Util;
using JetBrains.Util.Logging;
using Anchoring2D = JetBrains.UI.Anchoring2D;
using Orientation = System.Windows.Forms.Orientation;

namespace JetBrains.Platform.UIInteractive.Ide.TreeGridBrowser
{
  /// <summary>
  /// A control that displays tree model and its preview. How it displays could be customized via a <see cref="TreeModelBrowserDescriptorBase"/>.
  /// </summary>
  public class TreeGridBrowserPanel : Grid, IDataRuleProvider, ITreePanelActions, IResultListHandler
  {
    // Timing is not consistent.
    //   1) GridSplitter.DragCompleted gets fired while mouse button is still down.
    //      I need to postpone the SaveProportion operation right after I receive the event,
    //      and probably executing the save operation once again after mouse button is up.
    //  2) GridSplitter doesn't maintain consistency when dragged outside the parent grid.
    //      Columns/Rows proportions may become completely messed. While mostly being arguable UI artifact
    //      this has more fatal consequences on software that uses proportions values to layout elements like me.
    //      The problem is that it doesn't affect total sum value, it just makes it to overflow it.
    //      Such Columns/Rows configuration throws weird exceptions on calling Arrange method.
    //      No clue how to avoid the problem yet, so my workaround is to restore Columns/Rows consistency each time
    //      I save proportion values.
    private double myPreviewSplitterProportion = DefaultPreviewSplitterProportion;
    /// <summary>
    /// Star weight of the preview track against the tree's 1* track. A value of 1.0 splits the
    /// space equally between tree and preview.
    /// </summary>
    private const double DefaultPreviewSplitterProportion = 1.0;

    /// <summary>
    /// Delay for the grouping event that saves the splitter proportion, so a burst of size changes
    /// during a drag leads to a single save.
    /// </summary>
    private static readonly TimeSpan PreviewSplitterProportionSaveDelay = TimeSpan.FromSeconds(0.5);
    /// <summary>
    /// Delay for the grouping event that syncs the preview, so fast selection changes are grouped
    /// into a single PreviewUpdate call.
    /// </summary>
    private static readonly TimeSpan PreviewSynchronizationDelay        = TimeSpan.FromSeconds(0.5);
    /// <summary>
    /// Delay for the grouping event that refreshes visibility states after content updates.
    /// </summary>
    private static readonly TimeSpan UpdateVisibilityStatesDelay        = TimeSpan.FromSeconds(0.5);

    /// <summary>
    /// Defaults to false. The change callback forwards the new value to the tree view, or drops it
    /// if the view does not exist yet; in that case UpdateLayout copies the current value when it
    /// creates the view.
    /// </summary>
    public static readonly DependencyProperty IsCheckableProperty = DependencyProperty.Register(
      "IsCheckable", typeof(bool), typeof(TreeGridBrowserPanel),
      new FrameworkPropertyMetadata(false, (s, e) => ((TreeGridBrowserPanel) s).OnIsCheckableChanged(e)));

    /// <summary>
    /// Defaults to true. It is forwarded to the tree view in the same way as IsCheckable.
    /// </summary>
    public static readonly DependencyProperty DefaultCheckedStateProperty = DependencyProperty.Register(
      "DefaultCheckedState", typeof(bool), typeof(TreeGridBrowserPanel),
      new FrameworkPropertyMetadata(true, (s, e) => ((TreeGridBrowserPanel) s).OnDefaultCheckStateChanged(e)));

    protected readonly IUIApplication           myEnvironment;
    private readonly   IActionBarManager        myActionBarManager;
    /// <summary>
    /// Supplies the model, presenter, action ids, navigation and update state. Preview features are
    /// only available when it also implements ITreeViewControllerWithPreview.
    /// </summary>
    private readonly   TreeModelBrowserDescriptorBase  myController;

    /// <summary>
    /// Keyed by the descriptor's runtime type name, so every panel built for the same descriptor
    /// type reads and writes the same saved preview settings.
    /// </summary>
    private readonly TreeModelBrowserPanelPersistence myPersistence;
    private readonly Lifetime                    myLifetime;
    /// <summary>
    /// Frame handed to PreviewCreateControl when the preview control is first built.
    /// </summary>
    private readonly WindowFrame                 myFramePreview;

    /// <summary>
    /// The three grouping events are created lazily on first use and are bound to myLifetime.
    /// </summary>
    private GroupingEvent mySynchronizePreview;
    private GroupingEvent myUpdateVisibilityStatesEvent;
    private GroupingEvent myPreviewSplitterProportionSaveEvent;

    /// <summary>
    /// Set only when the descriptor has an ActionBarID. Once created, the action bar and its host
    /// are never replaced.
    /// </summary>
    private UIElement myActionBarControl;
    private IActionBar myActionBar;

    /// <summary>
    /// Created once, the first time the preview is both supported and visible. Hiding the preview
    /// afterwards collapses its grid tracks but keeps the control alive.
    /// </summary>
    private IPreviewControl myPreviewControl;
    private FrameworkElement myPreviewControlHost;

    private GridSplitter myGridSplitter;
    protected TreeGridPresentableView myTreeGridPresentableView;

    /// <summary>
    /// Uses the Windows Forms enum, which is the form the persistence layer stores.
    /// GetPreviewOrientation converts it for layout. Vertical puts the preview in a column to the
    /// right of the tree; Horizontal puts it in a row below.
    /// </summary>
    private Orientation myPreviewOrientation = Orientation.Vertical;
    private bool myPreviewVisible;

    /// <summary>
    /// True while inside access brackets, so nested UsingAccessBrackets calls return an empty
    /// disposable instead of taking the read lock again.
    /// </summary>
    private bool myUnderRedactivityBrackets;
    /// <summary>
    /// Publishes this panel as a result list. Navigate fires its ItemExecuted signal.
    /// </summary>
    private readonly UIResultListPublisherAutomation myResultListPublisherAutomation;
    private readonly IWindowsHookManager myWindowsHookManager;
    private readonly IActionsAvailabilityService myActionsAvailabilityService;

    public event EventHandler SelectedNodesChanged;
    private void RaiseSelectedNodesChanged()
    {
      if (SelectedNodesChanged != null)
        SelectedNodesChanged(this, EventArgs.Empty);
    }
    public event EventHandler FocusedNodeChanged;
    private void RaiseFocusedNodeChanged()
    {
      if (FocusedNodeChanged != null)
        FocusedNodeChanged(this, EventArgs.Empty);
    }
    /// <summary>
    /// Re-raised from the tree view's event with the view's original sender and arguments, not with
    /// this panel as sender.
    /// </summary>
    public event NodeCheckedStateChangedEventHandler CheckedStateChanged;

    /// <summary>
    /// The lifetime bounds every subscription, grouping event, action bar and preview control
    /// created by this panel.
    /// </summary>
    public TreeGridBrowserPanel(
      [NotNull] Lifetime lifetime,
      [NotNull] TreeModelBrowserDescriptorBase descriptor,
      [NotNull] IUIApplication environment,
      [NotNull] IActionBarManager actionBarManager,
      [NotNull] ResultListManager resultListManager,
      [NotNull] IWindowsHookManager hookman,
      IActionsAvailabilityService actionsAvailabilityService)
    {
      myLifetime = lifetime;
      myActionBarManager = actionBarManager;
      myWindowsHookManager = hookman;
      myActionsAvailabilityService = actionsAvailabilityService;
      myController = descriptor;
      myEnvironment = environment;
      
      myResultListPublisherAutomation = new UIResultListPublisherAutomation(myLifetime, resultListManager, this);

      myFramePreview                  = new WindowFrame(myEnvironment.ShellLocks);

      // Subscribes to descriptor update requests for as long as the lifetime lasts, and
      // unsubscribes when it ends.
      myLifetime.AddBracket(() => myController.UpdateRequested += OnDescriptorUpdateRequested,
                            () => myController.UpdateRequested -= OnDescriptorUpdateRequested);

      AddHandler(GetDataRulesEventArgs.GetDataRulesEvent,
        new GetDataRulesEventArgs.GetDataRulesEventHandler(
          (sender, args) =>
          {
            // Leaving the event unhandled lets the routed event keep travelling, so enclosing
            // elements can add their own data rules after these.
            args.Handled = false;
            args.DataRules.AddRange(GetDataRules());
          })
      );
   
      myPersistence = new TreeModelBrowserPanelPersistence(descriptor.GetType().Name, environment.Settings, descriptor.Solution);

      var controllerWithPreview = descriptor as ITreeViewControllerWithPreview;
      // The default is visible only when the descriptor implements the preview interface with
      // VisibleByDefault. Any saved value overrides this default.
      bool defaultVisibility = controllerWithPreview != null && controllerWithPreview.PreviewSupport == PreviewSupport.VisibleByDefault;
      myPreviewVisible = myPersistence.LoadPreviewVisible(defaultVisibility);
      myPreviewOrientation = myPersistence.LoadPreviewOrientation(Orientation.Vertical);
      // The proportion is stored per orientation, so it is loaded after the orientation is known.
      myPreviewSplitterProportion = myPersistence.LoadPreviewSplitterProportion(myPreviewOrientation, DefaultPreviewSplitterProportion);

      // Initialize is virtual, so an override runs here, before any derived constructor body has
      // run.
      Initialize();
    }

    private void OnInitialized(object sender, EventArgs eventArgs)
    {
      Initialized -= OnInitialized;
      Initialize();
    }

    [NotNull]
    protected virtual IActionInvocator CreateActionInvocator()
    {
      // Without GuardActions, actions run through the dispatcher. With GuardActions, they go
      // through the application's reentrancy guard.
      if (!myController.GuardActions)
      {
        return new DefaultActionInvocator(Dispatcher);
      }
      return new ReentrancyGuardedActionInvocator(myEnvironment.Threading.ReentrancyGuard);
    }

    protected virtual void Initialize()
    {
      // UpdateLayout must run first because it creates myTreeGridPresentableView, which UpdateTree
      // dereferences.
      UpdateLayout(GetPreviewOrientation(), PreviewVisible);
      UpdateTree();

      UIResultListPublisherBehavior.SetResultList(this, myResultListPublisherAutomation);
    }

    public TreeModel Model
    {
      get { return myController.Model; }
    }

    public IUIApplication UIApplication
    {
      get { return myEnvironment; }
    }

    public bool IsSearchMode
    {
      // Throws if called before the tree view exists.
      get { return myTreeGridPresentableView.IsSearchMode; }
    }

    /// <summary>
    /// Hook raised when the tree view starts updating. The base does nothing.
    /// </summary>
    protected virtual void OnTreeViewUpdating()
    {
    }

    /// <summary>
    /// Hook raised when the tree view finishes updating. The base does nothing.
    /// </summary>
    protected virtual void OnTreeViewUpdated()
    {
    }

    /// <summary>
    /// Guarantees redactivity.
    /// </summary>
    public virtual IDisposable UsingAccessBrackets()
    {
      // An inner call inside an active bracket gets a no-op disposable, so the read lock is taken
      // once per outermost call.
      if (myUnderRedactivityBrackets)
        return Disposable.Empty;
      // Descriptors that do not guard actions get no lock at all.
      if (!myController.GuardActions)
        return Disposable.Empty;

      // Combines a shell read lock with a bracket that sets myUnderRedactivityBrackets for as long
      // as the result is not disposed.
      return Disposable.CreateCompositeDisposable(
        () => myEnvironment.ShellLocks.UsingReadLock(),
        () => Disposable.CreateBracket(() => { myUnderRedactivityBrackets = true; }, () => { myUnderRedactivityBrackets = false; }));
    }

    private void QueuePreviewSplitterProportionSave()
    {
      if (myPreviewSplitterProportionSaveEvent == null)
        myPreviewSplitterProportionSaveEvent = myEnvironment.ShellLocks.CreateGroupingEvent(myLifetime, "QueuePreviewSplitterProportionSave",
          PreviewSplitterProportionSaveDelay, () =>
          {
            // Checked when the event fires, not when it is queued. A hidden preview has zero-sized
            // tracks, so its ratio would be meaningless.
            if (myPreviewVisible)
              myPersistence.SavePreviewSplitterProportion(myPreviewOrientation, GetActualPreviewSplitterProportion());
          });

      myPreviewSplitterProportionSaveEvent.FireIncoming();
    }

    private void QueueSynchronizePreview()
    {
      var controllerWithPreview = myController as ITreeViewControllerWithPreview;
      // Skips queuing while hidden unless the descriptor has SupportedAlways. For example, a
      // hidden preview with VisibleByDefault returns here. A descriptor without the preview
      // interface passes this check, and SynchronizePreview then returns because no preview
      // control exists.
      if (!PreviewVisible && controllerWithPreview != null && controllerWithPreview.PreviewSupport != PreviewSupport.SupportedAlways)
        return;

      if (mySynchronizePreview == null)
        mySynchronizePreview = myEnvironment.ShellLocks.CreateGroupingEvent(myLifetime, "QueueSynchronizePreview",
          PreviewSynchronizationDelay, SynchronizePreview);
      mySynchronizePreview.FireIncoming();
    }

    private void QueueUpdateVisibilityStates()
    {
      // Content updates use false here. The structure path in PerformUpdate calls
      // UpdateVisibilityStates(true) directly.
      if (myUpdateVisibilityStatesEvent == null)
        myUpdateVisibilityStatesEvent = myEnvironment.ShellLocks.CreateGroupingEvent(myLifetime, "QueueUpdateVisibilityStates",
          UpdateVisibilityStatesDelay, () => UpdateVisibilityStates(false));
      
      myUpdateVisibilityStatesEvent.FireIncoming();
    }

    protected void UpdateTree()
    {

      // The model is assigned before the presenter. Both come from the descriptor, or from an
      // override of GetStructuredPresenter.
      myTreeGridPresentableView.Model = myController.Model;
      myTreeGridPresentableView.Presenter = GetStructuredPresenter();
    }

    public TreeModelBrowserDescriptorBase Controller
    {
      get { return myController; }
    }

    /// <summary>
    /// Can be called repeatedly. Tracks and child controls are created only once, and each call
    /// re-places them for the given orientation and visibility. Columns: tree (1*, min 10),
    /// splitter (auto), preview (star). Rows: 0 action bar, 1 auto, 2 auto capped at height 0, 3
    /// tree (1*, min 10), 4 splitter, 5 preview.
    /// </summary>
    protected void UpdateLayout(System.Windows.Controls.Orientation previewOrientation, bool previewVisible)
    {
      if (ColumnDefinitions.Count == 0)
      {
        ColumnDefinitions.Add(new ColumnDefinition {Width = new GridLength(1, GridUnitType.Star), MinWidth = 10});
        ColumnDefinitions.Add(new ColumnDefinition {Width = new GridLength(1, GridUnitType.Auto)});
        ColumnDefinitions.Add(new ColumnDefinition {Width = new GridLength(1, GridUnitType.Star)});

        RowDefinitions.Add(new RowDefinition {Height = new GridLength(1, GridUnitType.Auto)});
        RowDefinitions.Add(new RowDefinition {Height = new GridLength(1, GridUnitType.Auto)});
        RowDefinitions.Add(new RowDefinition {Height = new GridLength(1, GridUnitType.Auto), MaxHeight=0});
        RowDefinitions.Add(new RowDefinition {Height = new GridLength(1, GridUnitType.Star), MinHeight = 10});
        RowDefinitions.Add(new RowDefinition {Height = new GridLength(1, GridUnitType.Auto)});
        RowDefinitions.Add(new RowDefinition {Height = new GridLength(1, GridUnitType.Star)});
      }

      // The action bar's data context comes from GetDataRules, so its actions see this panel's
      // selection and descriptor.
      if (myController.ActionBarID != null && myActionBarControl == null)
      {
        myActionBar = myActionBarManager.CreateActionBar(myLifetime, myActionBarManager.ActionManager.Defs.GetActionDefById(myController.ActionBarID), true, GetDataRules);
        myActionBarControl = new ContentPresenter {Content = myActionBar, VerticalAlignment = VerticalAlignment.Top};
        Children.Add(myActionBarControl);

        myController.CustomizeActionBar(myActionBar);
      }
     
      // The cast below relies on PreviewSupported, which is true only for descriptors implementing
      // ITreeViewControllerWithPreview.
      if (myPreviewControl == null && PreviewSupported && PreviewVisible)
      {
        myPreviewControl = ((ITreeViewControllerWithPreview) myController).PreviewCreateControl(myLifetime, myFramePreview);
        EitherControl uiTreeElements;
        // Accepts a preview that supplies a view or an automation view model. Anything else is
        // shown as a placeholder label.
        if (myPreviewControl is IPreviewControlWithView)
          uiTreeElements = ((IPreviewControlWithView)myPreviewControl).View;
        else if (myPreviewControl is IPreviewControlWithViewModel)
          uiTreeElements = EitherControl.FromAutomation(((IPreviewControlWithViewModel)myPreviewControl).Model);
        else
          uiTreeElements = new Label { Content = "Unsupported Preview Control" };

        myPreviewControlHost = new Grid {Children = {uiTreeElements.Element}};
        // Every resize of the preview host, whether from a splitter drag or a window resize,
        // queues a save of the current proportion.
        myPreviewControlHost.SizeChanged += delegate { QueuePreviewSplitterProportionSave(); };

        Children.Add(myPreviewControlHost);
        // Reading Handle forces the Windows Forms control to create its native window right away.
        if (uiTreeElements.IsWinForms)
        {
          // now embed in WPF. Otherwise the native windows expands into its own window, exploding strange.
          _ = uiTreeElements.Control.Handle;
        }
      }


      // The splitter is not focusable, so keyboard focus stays in the tree and the preview.
      if (myGridSplitter == null)
        Children.Add(myGridSplitter = new GridSplitter {Focusable = false,
          HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch,
          VerticalAlignment = System.Windows.VerticalAlignment.Stretch });

      if (myTreeGridPresentableView == null)
      {
        // The invocator depends on the descriptor's GuardActions setting; see
        // CreateActionInvocator.
        myTreeGridPresentableView = new TreeGridPresentableView(myLifetime, CreateActionInvocator(), myController, myEnvironment, myActionBarManager.ActionManager, myWindowsHookManager);
        myTreeGridPresentableView.SelectedNodesChanged     += OnSelectedTreeItemChanged;
        myTreeGridPresentableView.FocusedNodeChanged += delegate { RaiseFocusedNodeChanged(); };
        myTreeGridPresentableView.Updating                 += delegate { OnTreeViewUpdating(); };
        myTreeGridPresentableView.Updated                  += delegate { OnTreeViewUpdated(); };

        // The view wraps its own operations with this panel's UsingAccessBrackets, so both use the
        // same lock nesting.
        myTreeGridPresentableView.AccessBrackets           = UsingAccessBrackets;
        myTreeGridPresentableView.KeyDown                  += (s, e) => OnTreeViewKeyDown(e);
        myTreeGridPresentableView.MouseDoubleClick         += OnTreeMouseDoubleClick;

        // Presenter and check settings are copied once here. Later changes reach the view through
        // UpdateTree, PerformUpdate and the property-changed callbacks.
        myTreeGridPresentableView.Presenter = GetStructuredPresenter();
        myTreeGridPresentableView.IsCheckable = IsCheckable;
        myTreeGridPresentableView.DefaultCheckedState = DefaultCheckedState;
        myTreeGridPresentableView.CheckedStateChanged += (s, e) =>
        {
          if (CheckedStateChanged != null)
            CheckedStateChanged(s, e);
        };

        // Tab index 0 makes the tree the first stop in keyboard navigation within the panel.
        KeyboardNavigation.SetTabIndex(myTreeGridPresentableView, 0);

        // A context menu is attached only when the descriptor names one.
        if (myController.ContextMenuID != null)
          myActionBarManager.AttachPopupMenuToAvalonElement(myLifetime, myTreeGridPresentableView, myController.ContextMenuID, myEnvironment.Threading);

        Children.Add(myTreeGridPresentableView);
      }



      // The action bar spans all three columns of row 0.
      if (myActionBarControl != null)
        myActionBarControl.InGrid(0, 0, 3, 1);

      // Hook for subclasses to add a custom bar. It runs on every layout pass.
      InitializeCustomBar();

      var gridSplitterBackground = new SolidColorBrush(System.Windows.Media.Color.FromArgb(0x3C, 0x64, 0x64, 0x64));
      // Vertical: the tree is in column 0, the 3-pixel splitter in column 1 and the preview in
      // column 2, each spanning rows 3 to 5.
      if (previewOrientation == System.Windows.Controls.Orientation.Vertical)
      {
        if (myPreviewControlHost != null)
          myPreviewControlHost.InGrid(column: 2, row: 3, colSpan: 1, rowSpan: 3);
        myGridSplitter.InGrid(column: 1, row: 3, colSpan: 1, rowSpan: 3);
        myGridSplitter.Width = 3;
        myGridSplitter.Height = Double.NaN;
        myGridSplitter.ResizeBehavior = GridResizeBehavior.PreviousAndNext;
        myGridSplitter.ResizeDirection = GridResizeDirection.Columns;
        myGridSplitter.Cursor = System.Windows.Input.Cursors.SizeWE;
        myGridSplitter.Background = gridSplitterBackground;
        myTreeGridPresentableView.InGrid(column: 0, row: 3, colSpan: 1, rowSpan: 3);
        // For example, a proportion of 0.5 against the tree's 1* gives the preview one third of
        // the width left after the splitter.
        ColumnDefinitions[2].Width = new GridLength(myPreviewSplitterProportion, GridUnitType.Star);
        // In this orientation row 4 holds no splitter, so it is reset to auto.
        RowDefinitions[4].Height = new GridLength(1, GridUnitType.Auto);
      }
      else
      {
        // Horizontal: the tree is in row 3, the splitter in row 4 and the preview in row 5, each
        // spanning all three columns.
        if (myPreviewControlHost != null)
          myPreviewControlHost.InGrid(column: 0, row: 5, colSpan: 3, rowSpan: 1);
        myGridSplitter.InGrid(column: 0, row: 4, colSpan: 3, rowSpan: 1);
        myGridSplitter.Width = Double.NaN;
        myGridSplitter.Height = 3;
        myGridSplitter.ResizeBehavior = GridResizeBehavior.PreviousAndNext;
        myGridSplitter.ResizeDirection = GridResizeDirection.Rows;
        myGridSplitter.Cursor = System.Windows.Input.Cursors.SizeNS;
        myGridSplitter.Background = gridSplitterBackground;
        myTreeGridPresentableView.InGrid(column: 0, row: 3, colSpan: 3, rowSpan: 1);
        // Column 2 stops taking a star share, so the star weight for this orientation lives only
        // in row 5.
        ColumnDefinitions[2].Width = new GridLength(1, GridUnitType.Auto);
        // The preview row's star weight is the saved proportion against the tree row's 1*.
        RowDefinitions[5].Height = new GridLength(myPreviewSplitterProportion, GridUnitType.Star);
      }
      // We must store proportions in row/column definitions, they may completely mess up, if the
      // user moves the grid splitter beyond the grid. Which is considered as normal behaviour.
      // We might store the proportions in the grid splitter dragCompleted event too, but hope that there will be a lag
      // between events.
      // We must do the storing while previewVisible=true, otherwise the proportions are not available because
      // of zero column definition sizes

      if (previewVisible)
      {
        // Lifts the caps on both the column and the row tracks, whichever orientation is active.
        ColumnDefinitions[1].MaxWidth = Single.MaxValue;
        ColumnDefinitions[2].MaxWidth = Single.MaxValue;
        RowDefinitions[4].MaxHeight = Single.MaxValue;
        RowDefinitions[5].MaxHeight = Single.MaxValue;
        myGridSplitter.Visibility = Visibility.Visible;
        // Syncs the preview with the current selection once it becomes visible.
        QueueSynchronizePreview();
      }
      else
      {
        // Hides the preview by capping all splitter and preview tracks at zero in both
        // orientations. The preview control and its host stay in the grid.
        ColumnDefinitions[1].MaxWidth = 0.0;
        ColumnDefinitions[2].MaxWidth = 0.0;
        RowDefinitions[4].MaxHeight = 0.0;
        RowDefinitions[5].MaxHeight = 0.0;
        myGridSplitter.Visibility = Visibility.Hidden;
      }
    }

    /// <summary>
    /// Returns the preview size divided by the tree size for the current orientation, then rewrites
    /// the tree track to 1* and the preview track to that ratio. For example, a tree of 300 and a
    /// preview of 150 give 0.5, stored as tree 1* and preview 0.5*. This resets whatever values the
    /// splitter left in the definitions.
    /// </summary>
    private double GetActualPreviewSplitterProportion()
    {
      double treeSize = 0, previewSize = 0;
      if (myPreviewOrientation == Orientation.Vertical)
      {
        treeSize = ColumnDefinitions[0].ActualWidth;
        previewSize = ColumnDefinitions[2].ActualWidth;
      }
      else
      {
        treeSize = RowDefinitions[3].ActualHeight;
        previewSize = RowDefinitions[5].ActualHeight;
      }

      // A tree of near-zero size returns 100 without dividing and without touching the
      // definitions.
      if (Math.Abs(treeSize) < 0.0001) return 100;

      var result = previewSize/treeSize;

      // restore proportion values
      if (myPreviewOrientation == Orientation.Vertical)
      {
        ColumnDefinitions[0].Width = new GridLength(1.0, GridUnitType.Star);
        ColumnDefinitions[2].Width = new GridLength(result, GridUnitType.Star);
      }
      else
      {
        RowDefinitions[3].Height = new GridLength(1.0, GridUnitType.Star);
        RowDefinitions[5].Height = new GridLength(result, GridUnitType.Star);
      }

      return result;
    }


    protected virtual void InitializeCustomBar()
    {
    }

    /// <summary>
    /// Throws if called before the tree view exists.
    /// </summary>
    protected TreeGridColumnDefinitionCollection TreeGridColumnsDefinitions
    {
      get
      {
        return myTreeGridPresentableView.ColumnsDefinitions;
      }
    }

    /// <summary>
    /// A null sequence asks the view to refresh the presenters of every node.
    /// </summary>
    protected void RefreshStructurePresenters(IEnumerable<TreeModelNode> nodes = null)
    {
      if (myTreeGridPresentableView != null)
        myTreeGridPresentableView.InvalidateStructurePresenters(nodes);
    }

    /// <summary>
    /// Return navigates to the selected node. The key is marked handled only when Navigate reports
    /// success. Exceptions are logged so they never escape the key handler.
    /// </summary>
    private void OnTreeViewKeyDown(KeyEventArgs args)
    {
      try
      {
        var key = args.Key;
        switch (key)
        {
          case Key.Return:
          {
            args.Handled = Navigate(myTreeGridPresentableView.SelectedNode);
            break;
          }
        }
      }
      catch (Exception e)
      {
        Logger.LogException(e);
      }
    }

    protected override void OnPreviewKeyDown(KeyEventArgs e)
    {
      try
      {
        // Matches Ctrl+P exactly, so no other modifier may be held. The key is marked handled even
        // when the preview is unsupported, so children never receive it.
        if (e.Key == Key.P && Keyboard.Modifiers == ModifierKeys.Control)
        {
          if (PreviewSupported)
            myEnvironment.ShellLocks.ExecuteOrQueueReadLock(myLifetime, "TogglePreview", () =>
              PreviewVisible = !PreviewVisible);
          e.Handled = true;
        }
      }
      catch (Exception ex)
      {
        Logger.LogException(ex);
      }
    }

    /// <summary>
    /// Ctrl also moves focus to the target. Shift opens it in a new preview context instead of
    /// reusing the current one.
    /// </summary>
    private bool Navigate(TreeModelNode node)
    {
      if (node == null)
        return false;
      Func<bool> doNavigate = () =>
      {
        using (UsingAccessBrackets())
          return Navigate(node, IsControlPressed, IsShiftPressed ? TabOptions.NewPreviewContext : TabOptions.UsePreviewContext);
      };

      var result = true;
      // TryExecute runs the navigation now when the guard allows it, and the lambda captures its
      // result.
      if (myEnvironment.Threading.ReentrancyGuard.TryExecute(
            "TreeGridBrowserPanel.Navigate",
            () => result = doNavigate()
            ))
        return result;

      // <see cref="ReentrancyGuard.TryExecute"/>'s documentation states that this event may be ignored due to existing queue events. I don't see how this is possible in this case due to immediate action.
      myEnvironment.Threading.ReentrancyGuard.ExecuteOrQueue(
        "TreeGridBrowserPanel.QueueNavigate",
        () => doNavigate(),
        TaskPriority.Normal);

      // When the navigation had to be queued, its outcome is unknown, so the key is reported as
      // handled.
      return true;
    }


    private bool IsControlPressed
    {
      // A bit test, so Ctrl counts as pressed even with other modifiers, unlike the exact match
      // used for Ctrl+P.
      get { return (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control; }
    }
    private bool IsShiftPressed
    {
      get { return (Keyboard.Modifiers & ModifierKeys.Shift) == ModifierKeys.Shift; }
    }

    private void OnTreeMouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
      // Only left double clicks navigate, and only on the node hit-tested under the pointer, not
      // on the selection.
      if (e.ChangedButton != MouseButton.Left)
        return;

      var node = myTreeGridPresentableView.HitNode(e.GetPosition(myTreeGridPresentableView));
      if (node == null)
        return;

      OnMouseDoubleClick(node);
      e.Handled = true;
    }

    protected virtual void OnMouseDoubleClick(TreeModelNode node)
    {
      // because of strange reentrancy issues
      myEnvironment.ShellLocks.ExecuteOrQueue("TreeGridBrowserPanel.Navigate",
        () =>
        {
          using (UsingAccessBrackets())
            Navigate(node, true, IsShiftPressed ? TabOptions.NewPreviewContext : TabOptions.UsePreviewContext);
        });
    }

    private void OnSelectedTreeItemChanged(object sender, EventArgs e)
    {
      // Each selection change queues a delayed preview sync and notifies listeners right away.
      QueueSynchronizePreview();
      RaiseSelectedNodesChanged();
    }

    /// <summary>
    /// Whether focused node is always selected first in the sequence
    /// </summary>
    public IEnumerable<TreeModelNode> GetSelectedNodes()
    {
      // GetDataRules passes false here instead.
      return myTreeGridPresentableView.GetSelectedNodes(true);
    }

    public TreeModelNode FocusedNode
    {
      get { return myTreeGridPresentableView.GetFocusedNode(); }
    }

    /// <summary>
    /// Subclasses can override this to supply a different presenter. Every presenter assignment in
    /// this class goes through it.
    /// </summary>
    protected virtual StructuredPresenter<TreeModelNode, IPresentableItem> GetStructuredPresenter()
    {
      return myController.Presenter;
    }

    /// <summary>
    /// The strongest update kind requested but not yet applied, where None &lt; Content &lt;
    /// Structure.
    /// </summary>
    protected UpdateKind UpdatePending
    {
      get;
      private set;
    }

    private void OnDescriptorUpdateRequested(Object sender, UpdateEventArgs e)
    {
      RequestUpdate(e.Kind, e.Immediate, e.RelatedNodes);
    }

    /// <summary>
    /// Both the pending and the immediate path apply the update synchronously by default. Overrides
    /// can defer the pending path.
    /// </summary>
    protected virtual void RequestPendingUpdate(IEnumerable<TreeModelNode> relatedNodes)
    {
      PerformUpdate(relatedNodes);
    }

    protected virtual void RequestImmediateUpdate(IEnumerable<TreeModelNode> relatedNodes = null)
    {
      PerformUpdate(relatedNodes);
    }

    /// <summary>
    /// For example, with Content requested, immediate true and UpdatePending None: the pending kind
    /// becomes Content, the immediate update runs, and PerformUpdate resets UpdatePending from
    /// NeedUpdate(). The pending path runs only if something is still needed.
    /// </summary>
    protected void RequestUpdate(UpdateKind kind, bool immediate, IEnumerable<TreeModelNode> relatedNodes)
    {
      UpdatePending = CalculateUpdateKind(kind, UpdatePending);

      if (immediate)
        RequestImmediateUpdate(relatedNodes);

      if (UpdatePending != UpdateKind.None)
        RequestPendingUpdate(relatedNodes);

      // Structural changes may change which actions are available, so the action bar is refreshed
      // asynchronously.
      if (kind == UpdateKind.Structure && myActionBarControl != null)
        myActionBar.UpdateAsync(myActionsAvailabilityService);
    }

    /// <summary>
    /// Merges the descriptor's own NeedUpdate() with the pending kind, lets the descriptor update
    /// itself, and then refreshes the view to match the merged kind.
    /// </summary>
    protected virtual void PerformUpdate(IEnumerable<TreeModelNode> relatedNodes = null)
    {
      using (UsingAccessBrackets())
      {
        var nextUpdate = CalculateUpdateKind(myController.NeedUpdate(), UpdatePending);
        myController.Update(nextUpdate);

        switch (nextUpdate)
        {
          // Content: the presenter is swapped, visibility states are refreshed later through the
          // grouping event, and only the related nodes are re-presented, or all nodes when none
          // were given.
          case UpdateKind.Content:
          {
            myTreeGridPresentableView.Presenter = GetStructuredPresenter();
            var relatedNativeSequence = relatedNodes == null ? null : relatedNodes.AsIList();
            QueueUpdateVisibilityStates();
            UpdateNodesPresentation(relatedNativeSequence);
            break;
          }
          // Structure: visibility and every presenter are refreshed at once, and the model is
          // reassigned last.
          case UpdateKind.Structure:
          {
            if (myTreeGridPresentableView == null)
              break;

            myTreeGridPresentableView.Presenter = GetStructuredPresenter();
            UpdateVisibilityStates(true);
            UpdateAllNodesPresentation();
            myTreeGridPresentableView.Model = myController.Model;
            break;
          }
          case UpdateKind.None:
          {
            break;
          }
          default:
            // Any value outside the three known kinds throws.
            throw new ArgumentOutOfRangeException();
        }

        // Anything the descriptor still reports as needed after its update stays pending for the
        // next request.
        UpdatePending = myController.NeedUpdate();
      }
    }

    protected virtual void UpdateNodesPresentation(IEnumerable<TreeModelNode> nodes = null)
    {
      RefreshStructurePresenters(nodes);
    }

    protected virtual void UpdateAllNodesPresentation()
    {
      RefreshStructurePresenters(null);
    }

    protected void UpdateVisibilityStates(bool updateSingleNodeExpansion = true)
    {
      if (myTreeGridPresentableView != null)
        myTreeGridPresentableView.UpdateVisibilityStates(updateSingleNodeExpansion);
    }

    /// <summary>
    /// Returns the stronger of the two kinds. For example, a=Content and b=Structure give
    /// Structure, a=Structure and b=Content give Structure, and a=None and b=Content give Content.
    /// An unknown b throws.
    /// </summary>
    private UpdateKind CalculateUpdateKind(UpdateKind a, UpdateKind b)
    {
      UpdateKind result = b;
      switch (result)
      {
        case UpdateKind.None:
        {
          result = a;
          break;
        }
        case UpdateKind.Content:
        {
          if (a == UpdateKind.Structure)
            result = a;
          break;
        }
        case UpdateKind.Structure:
        {
          break;
        }
        default:
          throw new ArgumentOutOfRangeException();
      }
      return result;
    }

    public IEnumerable<IDataRule> GetDataRules()
    {
      // No rules are returned until UpdateLayout has created the tree view.
      if (myTreeGridPresentableView == null)
        return EmptyList<IDataRule>.InstanceList;

      const string creator = @"TreeGridBrowserPanel";
      // Exposes this panel as the tree actions and result-list handler, together with the
      // descriptor, a popup context source and a snapshot list of the selected nodes with the
      // focused node not forced first.
      IList<IDataRule> result = DataRules
        .AddRule(creator, TreeModelBrowser.TREE_ACTIONS, this as ITreePanelActions)
        .AddRule(creator, TreeModelBrowser.NAVIGATE_OCCURRENCE_PROVIDER, this as IResultListHandler)
        .AddRule(creator, TreeModelBrowser.TREE_MODEL_DESCRIPTOR, myController)
        .AddRule(creator, UIDataConstants.PopupWindowContextSource, CreateWindowContextSource())
        .AddRule(creator, TreeModelBrowser.TREE_MODEL_NODES, myTreeGridPresentableView.GetSelectedNodes(false).ToList());
        

      if (myTreeGridPresentableView != null)
        result = result.AddRule(creator, TreeModelBrowser.TREE_VIEW_CELL_PRESENTATIONS_PROVIDER, myTreeGridPresentableView);

      return result;
    }

    public void ExpandAll()
    {
      myTreeGridPresentableView.ExpandAll();
    }

    public void CollapseAll()
    {
      myTreeGridPresentableView.CollapseAll();
    }

    /// <summary>
    /// False for descriptors without the preview interface, and for those with NotSupported.
    /// </summary>
    public bool PreviewSupported
    {
      get
      {
        var controller = myController as ITreeViewControllerWithPreview;
        return controller != null && controller.PreviewSupport != PreviewSupport.NotSupported;
      }
    }

    public bool PreviewVisible
    {
      get
      {
        return myPreviewVisible;
      }
      set
      {
        if (myPreviewVisible == value)
          return;
        // The new value is persisted before the layout is rebuilt.
        myPreviewVisible = value;

        myPersistence.SavePreviewVisible(value);
        if (value)
        {
          // update this values because they could be changed in other panels
          myPreviewOrientation = myPersistence.LoadPreviewOrientation(Orientation.Vertical);
          myPreviewSplitterProportion = myPersistence.LoadPreviewSplitterProportion(myPreviewOrientation, DefaultPreviewSplitterProportion);
        }

        // Rebuilding the layout also creates the preview control the first time it is shown.
        UpdateLayout(GetPreviewOrientation(), value);
      }
    }

    public Orientation PreviewOrientation
    {
      get
      {
        return myPreviewOrientation;
      }
      set
      {
        if (myPreviewOrientation == value)
          return;
        myPreviewOrientation = value;

        // Each orientation keeps its own saved proportion, so switching orientation loads the
        // other orientation's value before saving the new orientation.
        myPreviewSplitterProportion = myPersistence.LoadPreviewSplitterProportion(value, DefaultPreviewSplitterProportion);

        myPersistence.SavePreviewOrientation(value);
        UpdateLayout(GetPreviewOrientation(), PreviewVisible);
      }
    }

    protected System.Windows.Controls.Orientation GetPreviewOrientation()
    {
      // Maps the stored Windows Forms orientation to the WPF enum that UpdateLayout takes.
      return myPreviewOrientation == Orientation.Vertical ? System.Windows.Controls.Orientation.Vertical : System.Windows.Controls.Orientation.Horizontal;
    }

    public string PreviewActionName
    {
      get { return myController.PreviewActionName; }
    }

    /// <summary>
    /// Guarantees redactivity.
    /// </summary>
    public void SynchronizePreview()
    {
      // Does nothing until both the tree view and the preview control exist. The cast holds
      // because the preview control is only created through that interface.
      if (myTreeGridPresentableView == null || myPreviewControl == null)
        return;

      using (UsingAccessBrackets())
        ((ITreeViewControllerWithPreview) myController).PreviewUpdate(myPreviewControl, SelectedNode);
    }

    public TreeModelNode SelectedNode
    {
      // Selected nodes are requested with the focused node first, so this is the focused node
      // whenever it is selected.
      get { return myTreeGridPresentableView.GetSelectedNodes(true).FirstOrDefault(); }
    }

    public void FocusOn(TreeModelNode targetNode)
    {
      // Expands the tree down to the target, focuses it (passing whether the view already holds
      // keyboard focus), and selects it, all inside one access bracket.
      using (UsingAccessBrackets())
      {
        myTreeGridPresentableView.ExpandTo(targetNode);
        myTreeGridPresentableView.Focus(targetNode, myTreeGridPresentableView.IsKeyboardFocusWithin, true);
        myTreeGridPresentableView.Select(targetNode);
      }
    }

    public virtual Action GoToNextLocation(Lifetime lifetimeExec, IDataContext context, ActionPresentation presentation)
    {
      // The search runs now. The returned action only moves to the node it found, and the result
      // is null when there is no further occurrence.
      TreeModelNode node = GetNextOccurrence();
      if (node == null)
        return null;
      return () =>
      {
        using (UsingAccessBrackets())
          OnMoveToOccurrence(node);
      };
    }

    public virtual Action GoToPrevLocation(Lifetime lifetimeExec, IDataContext context, ActionPresentation presentation)
    {
      TreeModelNode node = GetPreviousOccurrence();
      if (node == null)
        return null;
      return () =>
      {
        using (UsingAccessBrackets())
          OnMoveToOccurrence(node);
      };
    }

    protected TreeModelNode GetNextOccurrence()
    {
      // Walks forward through the descriptor's model starting from its roots, only descending
      // where CanSearchOccurrenceInto allows, and stops at the first node the descriptor accepts.
      return GetOccurrence(n => TreeModelIteratorHelper.Next(myController.Model, n, myController.Model.Roots, CanSearchOccurrenceInto), n => myController.AcceptOccurrence(n.DataValue));
    }

    protected TreeModelNode GetPreviousOccurrence()
    {
      return GetOccurrence(n => TreeModelIteratorHelper.Previous(myController.Model, n, myController.Model.Roots, CanSearchOccurrenceInto), n => myController.AcceptOccurrence(n.DataValue));
    }

    /// <summary>
    /// Lets subclasses keep the occurrence search out of some subtrees. The base allows every node.
    /// </summary>
    protected virtual bool CanSearchOccurrenceInto(TreeModelNode treeModelNode)
    {
      return true;
    }

    /// <summary>
    /// Starts from the first selected node, or from the first root when nothing is selected, and
    /// steps until a node is accepted or the iterator returns null. The starting node itself is
    /// never tested.
    /// </summary>
    private TreeModelNode GetOccurrence(Func<TreeModelNode, TreeModelNode> getNextOrPreviousNode, Func<TreeModelNode, bool> acceptOccurrence)
    {
      // An absent view, an absent model or a model with no roots means there is no occurrence.
      if (myTreeGridPresentableView == null || myTreeGridPresentableView.Model == null || myTreeGridPresentableView.Model.Roots.Count == 0)
        return null;

      using (UsingAccessBrackets())
      {
        TreeModelNode node = myTreeGridPresentableView.GetSelectedNodes(true).FirstOrDefault() ?? myTreeGridPresentableView.Model.Roots[0];

        do
        {
          node = getNextOrPreviousNode(node);
          if (node != null && acceptOccurrence(node))
            return node;
        }
        while (node != null);
        return null;
      }
    }

    [Guard(Rgc.Guard)]
    protected virtual void OnMoveToOccurrence(TreeModelNode occurrence)
    {
      // Selects and focuses the occurrence first, so the selection change also queues a preview
      // sync.
      using (UsingAccessBrackets())
      {
        myTreeGridPresentableView.Select(occurrence);
        myTreeGridPresentableView.Focus(occurrence, IsKeyboardFocusWithin, true);
        // When the panel has focus and the preview is visible, the preview shows the occurrence.
        // Otherwise it is opened in a new preview context with focus transfer.
        if (!IsKeyboardFocusWithin || !PreviewVisible)
          Navigate(occurrence, true, TabOptions.NewPreviewContext);
      }
    }

    protected virtual bool Navigate(TreeModelNode node, bool transferFocus, TabOptions options = TabOptions.UsePreviewContext)
    {
      // The automation signal is fired before the descriptor navigates, whatever the descriptor
      // returns.
      myResultListPublisherAutomation.ItemExecuted.Fire();
      return myController.Navigate(node, CreateWindowContextSource(), transferFocus, options);
    }

    [NotNull]
    private PopupWindowContextSource CreateWindowContextSource()
    {
      // Prefers the tree view's own context source. Before the view exists, popups are anchored at
      // the pointer position relative to this panel.
      if (myTreeGridPresentableView != null)
        return myTreeGridPresentableView.CreateWindowContextSource();

      return new PopupWindowContextSource(lifetime => new UIElementPopupWindowContext(lifetime, myEnvironment, this, myActionBarManager.ActionManager, myWindowsHookManager, System.Windows.Input.Mouse.GetPosition(this)));
    }

    public bool IsCheckable
    {
      get { return (bool) GetValue(IsCheckableProperty); }
      set { SetValue(IsCheckableProperty, value); }
    }

    private void OnIsCheckableChanged(DependencyPropertyChangedEventArgs args)
    {
      if (myTreeGridPresentableView != null)
        myTreeGridPresentableView.IsCheckable = (bool) args.NewValue;
    }

    public bool DefaultCheckedState
    {
      get { return (bool) GetValue(DefaultCheckedStateProperty); }
      set { SetValue(DefaultCheckedStateProperty, value); }
    }

    public Lifetime Lifetime
    {
      get { return myLifetime; }
    }

    private void OnDefaultCheckStateChanged(DependencyPropertyChangedEventArgs args)
    {
      if (myTreeGridPresentableView != null)
        myTreeGridPresentableView.DefaultCheckedState = (bool) args.NewValue;
    }

    /// <summary>
    /// Delegates to the tree view. Throws if the view has not been created.
    /// </summary>
    public bool? GetCheckedState(TreeModelNode node)
    {
      return myTreeGridPresentableView.GetCheckedState(node);
    }

    public void SetCheckedState(TreeModelNode node, bool checkState)
    {
      myTreeGridPresentableView.SetCheckedState(node, checkState);
    }

    /// <summary>
    /// The default asks the view for nodes that are checked (true).
    /// </summary>
    public IEnumerable<TreeModelNode> GetCheckedNodes(bool? requiredCheckState = true)
    {
      return myTreeGridPresentableView.GetCheckedNodes(requiredCheckState);
    }

    /// <summary>
    /// Popup context anchored either at a fixed point inside an element or at that element's
    /// focused descendant.
    /// </summary>
    private class UIElementPopupWindowContext : PopupWindowContext
    {
      private readonly IUIApplication myEnvironment;
      private readonly UIElement myUIElement;
      private readonly Point? myPoint;
      private readonly IWindowsHookManager myWindowsHookManager;

      public UIElementPopupWindowContext(Lifetime lifetime, IUIApplication environment, UIElement uiElement, JetBrains.Application.UI.Actions.ActionManager.IActionManager actionman, IWindowsHookManager windowsHookManager, Point? point = null)
        : base(lifetime, actionman)
      {
        myEnvironment = environment;
        myUIElement = uiElement;
        myPoint = point;
        myWindowsHookManager = windowsHookManager;
      }

      public override IPopupLayouter CreateLayouter(Lifetime lifetime)
      {
        // With a point, the anchor is a static rectangle at that point converted to screen
        // coordinates. Without one, it tracks the focused element within the element's focus
        // scope, or the element itself when nothing is focused there.
        var anchorRect = myPoint.HasValue
          ? (IAnchoringRect)new StaticAnchoringRect(lifetime, myUIElement.PointToScreen(myPoint.Value))
          : new AvalonAnchoringRect(lifetime, (UIElement)FocusManager.GetFocusedElement(myUIElement) ?? myUIElement, myWindowsHookManager);

        // Docks the popup below the anchor, or above it.
        return new DockingLayouter(lifetime, anchorRect, Anchoring2D.AnchorBottomOrTop);
      }
    }
  }
}
