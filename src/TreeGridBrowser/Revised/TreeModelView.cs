/*
 * A WPF Grid that shows a descriptor's tree model in a TreeGridView, with a quick search box, a
 * busy progress bar and an optional summary view placed in its cells. Typing in the search box or
 * changing the tree's children calls QueueQuickSearchUpdate, which fires two grouping events tied
 * to the view's lifetime. After its delay, one event runs UpdateFilter, which waits for the
 * descriptor's search preparation and then installs a node filter. The other event runs
 * UpdateHighlightings, which installs a highlighter that asks the descriptor for the matching
 * ranges in each row's text. Expansion, theme and children-change subscriptions are all released
 * through the same lifetime.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using JetBrains.Annotations;
using JetBrains.IDE.TreeBrowser;
using JetBrains.Settings.IDE.TreeGridBrowser;
using JetBrains.Threading;
using JetBrains.UI.Controls;
using JetBrains.UI.Controls.TreeGrid.Revised;
using JetBrains.UI.Controls.TreeGrid.Revised.Filters;
using JetBrains.UI.Extensions;
using JetBrains.UI.Extensions.ColorThemes;
using JetBrains.UI.Theming;
using JetBrains.UI.TextHighlighting.Attached;
using JetBrains.UI.Wpf.Converters;
using JetBrains.Application.UI.BindableLinq.Collections;
using JetBrains.Application.UI.Components.Theming;
using JetBrains.Application.UI.Controls;
using JetBrains.Application.UI.Controls.TreeGrid;
using JetBrains.Application.UI.Controls.TreeView;
using JetBrains.Application.UI.TreeModels;
using JetBrains.Application.UI.TreeModels.New;
using JetBrains.Application.UI.UIAutomation;
using JetBrains.Application.UI.Utils;
using JetBrains.Application.UI.Utils.Focus;
using JetBrains.Application.UI.Utils.Keyboard;
using JetBrains.Application.UI.Utils.Triggering;
using JetBrains.Application.Threading;
using JetBrains.Application.UI.Components;
using JetBrains.Application.UI.Extensions;
using JetBrains.DataFlow;
using JetBrains.Util;
using JetBrains.Util.Logging;
using JetBrains.Util.Text;


namespace JetBrains.Platform.UIInteractive.Ide.TreeGridBrowser.Revised
{
  public class TreeModelView : Grid
  {
    [NotNull] private readonly SearchTextBox mySearchTextBox;
    [NotNull] private readonly TreeGridView myTreeGridView;
    [NotNull] private readonly Lifetime myLifetime;
    [NotNull] private readonly TreeModelBrowserDescriptorBase myDescriptor;
    [NotNull] private readonly IUIApplication myApplication;

    private readonly Style myDefaultRowStyle;
    [NotNull] private readonly Style mySectionRowStyle;

    /// <summary>
    /// A small delay to not to filter during typing; at least, not every time typing.
    /// </summary>
    private static readonly TimeSpan ourQuickSearchDelay = TimeSpan.FromSeconds(0.35);

    /// <summary>
    /// Far shorter than the filter delay, so matches are highlighted almost at once while filtering
    /// still waits for typing to pause.
    /// </summary>
    private static readonly TimeSpan ourHighlightingDelay = TimeSpan.FromSeconds(0.01);

    /// <summary>
    /// Changing of children in the tree model should lead slowly and softly to reaction of content of the quick search.
    /// </summary>
    private static readonly TimeSpan ourChildrenChangedReactionDelay = TimeSpan.FromSeconds(1.0);

    /// <summary>
    /// The search and highlighting events are created lazily by QueueQuickSearchUpdate; the
    /// children-changed event is created in the constructor, before any search can run.
    /// </summary>
    [CanBeNull] private GroupingEvent mySearchGroupingEvent;
    [CanBeNull] private GroupingEvent myHighlightingGroupingEvent;
    [CanBeNull] private GroupingEvent myChildrenChangedReactionGroupingEvent;

    public TreeGridView View => myTreeGridView;

    public TreeModelView([NotNull] Lifetime lifetime, [NotNull] TreeModelBrowserDescriptorBase descriptor, [NotNull] IUIApplication application)
    {
      if (lifetime == null) throw new ArgumentNullException("lifetime");
      if (descriptor == null) throw new ArgumentNullException("descriptor");
      if (application == null) throw new ArgumentNullException("application");

      myLifetime = lifetime;
      myDescriptor = descriptor;
      myApplication = application;
      application.Theming.PrepareFrameworkElement(this);

      RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
      RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
      RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

      var liveTree = myDescriptor.Model as ITreeModel;
      // UILock is passed only when the model is an ITreeModel, otherwise null. Section rows cannot
      // take focus, and roots are fixed when the descriptor says roots are not collapsable.
      myTreeGridView = new TreeGridView(liveTree?.UILock)
      {
        RowPresentationMode = RowPresentationMode.ScreenSize,
        ExpansionProvider = new ExpansionProvider<TreeModelNode>(IsCollapsable, JetFunc<TreeModelNode>.True, node => myDescriptor.ExpandNodeInitially(node)),
        ItemsSource = (myDescriptor.Model as LiveTreeModel)?.Children,
        FilteringMode = myDescriptor.FilteringMode,
        ActionInvokator = new ReentrancyGuardedActionInvocator(application.ShellLocks.ReentrancyGuard),
        RowStyleSelector = new StyleSelectorDelegate((data, row) => SelectRowStyle((TreeModelNode)data)),
        FocusabilityProvider = item => !(((TreeModelNode)item).DataValue is TreeSection),
        AreRootsFixed = !myDescriptor.RootNodesCollapsable,
        HorizontalAlignment = HorizontalAlignment.Stretch
      };

      // Expand and collapse events are relayed to the model when it tracks them, and are
      // unsubscribed when the lifetime ends.
      var expandingTracker = myDescriptor.Model as IExpandingTracker;
      if (expandingTracker != null)
      {
        Action<object> onExpanded = o => expandingTracker.Expanded(o);
        myTreeGridView.Expanded += onExpanded;
        lifetime.AddAction(() => myTreeGridView.Expanded -= onExpanded);

        Action<object> onCollapsed = o => expandingTracker.Collapsed(o);
        myTreeGridView.Collapsed += onCollapsed;
        lifetime.AddAction(() => myTreeGridView.Collapsed -= onCollapsed);
      }

      var providerFactory = myDescriptor.Model as IChildrenProviderFactory;
      if (providerFactory != null)
      {
        // With a children provider factory the root collection starts empty and the providers
        // supply the nodes, replacing whatever the initializer above assigned.
        myTreeGridView.ItemsSource = new BindableCollection<object>();
        myTreeGridView.ChildrenProvider = providerFactory.CreateChildrenProvider();
        myTreeGridView.ParentProvider = providerFactory.CreateParentProvider();
      }
      else
      {
        // The model must be a LiveTreeModel when it is not a children provider factory; any other
        // model makes this cast throw.
        myTreeGridView.ItemsSource = ((LiveTreeModel)myDescriptor.Model).Children;
        myTreeGridView.ChildrenProvider = new TreeModelChildrenProvider((LiveTreeModel)myDescriptor.Model);
        myTreeGridView.ParentProvider = new TreeModelParentProvider(myDescriptor.Model);
      }

      myTreeGridView.InGrid(0, 2);
      Children.Add(myTreeGridView);

      // No grid position is set on the summary container, so WPF puts it in the first row and
      // column.
      var grid = new Grid();
      var summaryAutomation = descriptor.SummaryAutomation;
      if (summaryAutomation != null)
        grid.AddChild(summaryAutomation.CreateView());
      Children.Add(grid);

      mySearchTextBox = new SearchTextBox();
      mySearchTextBox.InGrid(0, 1);

      // The search box listens to the tree grid, and each of its Search events only queues an
      // update instead of filtering at once.
      mySearchTextBox.ListenOn = myTreeGridView;
      mySearchTextBox.Search += (s, e) => QueueQuickSearchUpdate();

      // This is only a starting value; the visibility behavior below sets AutoHide again.
      mySearchTextBox.AutoHide = false;
      Children.Add(mySearchTextBox);

      mySearchTextBox.SetBinding(Control.ForegroundProperty, new Binding("Foreground") { Source = myTreeGridView });
      mySearchTextBox.SetBinding(BackgroundProperty, new Binding("Background") { Source = myTreeGridView });

      // If the style resource is missing, the error is logged and no progress bar is added at all.
      var busyProgressBarStyle = TryFindResource("BusyOverlayProgressBarStyle") as Style;
      if (busyProgressBarStyle == null)
        Logger.GetLogger<TreeModelView>().Error("BusyOverlayProgressBarStyle is not found");
      else
      {
        var progressBar = new ProgressBar
        {
          Style = busyProgressBarStyle
        };
        // Hidden rather than Collapsed keeps the bar's layout space while the descriptor is not
        // busy.
        progressBar.SetBinding(VisibilityProperty, new Binding
        {
          Source = myDescriptor.IsBusy,
          Path = new PropertyPath("Value"),
          Converter = new BooleanToVisibilityConverter
          {
            NonVisibleValue = Visibility.Hidden
          }
        });

        // A null Progress value makes the bar indeterminate; any other value is also bound as the
        // bar's Value.
        progressBar.SetBinding(ProgressBar.IsIndeterminateProperty, new Binding
        {
          Source = myDescriptor.Progress,
          Path = new PropertyPath("Value"),
          Converter = new DelegateValueConverter(x => x == null,
                                                 null)
        });
        progressBar.SetBinding(RangeBase.ValueProperty, new Binding
        {
          Source = myDescriptor.Progress,
          Path = new PropertyPath("Value")
        });
        // Given the same InGrid position as the search box, so the bar is drawn over it.
        progressBar.InGrid(0, 1);
        Children.Add(progressBar);
      }

      if (descriptor.QuickSearchVisibilityBehavior == QuickSearchVisibilityBehavior.AlwaysVisible)
      {
        mySearchTextBox.AutoHide = false;
      }
      else if (descriptor.QuickSearchVisibilityBehavior == QuickSearchVisibilityBehavior.AlwaysHidden)
      {
        mySearchTextBox.AutoHide = true;
      }
      else
      {
        // AutoVisible, the remaining case, takes AutoHide from the stored settings; only this case
        // shows the pin button.
        TreeGridPresentableViewSearchBoxSettingsHelper.BindAutoHide(lifetime, application, mySearchTextBox, SearchTextBox.AutoHideProperty);
      }
      mySearchTextBox.ShowPinButton = descriptor.QuickSearchVisibilityBehavior == QuickSearchVisibilityBehavior.AutoVisible;
      // A change in the tree's children re-queues the quick search only after a one second quiet
      // period, so bursts of changes cause one refresh.
      myChildrenChangedReactionGroupingEvent = myApplication.ShellLocks.CreateGroupingEvent(myLifetime, "myChildrenChangedReactionGroupingEvent", ourChildrenChangedReactionDelay, QueueQuickSearchUpdate);
      myTreeGridView.ChildrenChanged += (o, e) => myChildrenChangedReactionGroupingEvent.FireIncoming();

      {
        // Source is set between BeginInit and EndInit so the XAML from this assembly is loaded
        // once, when initialization ends.
        var resource = new ResourceDictionary();
        resource.BeginInit();
        resource.Source = UriHelpers.MakeUri("Src/TreeGridBrowser/Revised/TreeModelView.xaml", GetType().Assembly);
        resource.EndInit();
        mySectionRowStyle = (Style)resource["SectionTreeGridRowRevised"];
        mySearchTextBox.Style = (Style)resource["TreeGridPresentableViewSearchTextBox"];
      }

      // The brushes are applied now and again on each color theme change until the lifetime ends.
      UpdateHighlightBrushes();
      application.Theming.ColorThemeChanged.Advise(lifetime, UpdateHighlightBrushes);
    }

    private void UpdateHighlightBrushes()
    {
      Highlighting.SetForeground(this, new System.Windows.Media.SolidColorBrush(myApplication.Theming.GetCurrentColorTheme().GetWPFColor(ThemeColor.SearchHighlightForeground)));
      Highlighting.SetBackground(this, new System.Windows.Media.SolidColorBrush(myApplication.Theming.GetCurrentColorTheme().GetWPFColor(ThemeColor.SearchHighlightBackground)));
    }

    /// <summary>
    /// Section nodes are never collapsable. Otherwise, with RootNodesCollapsable set, every node
    /// is; with it unset, only nodes for which the model returns a container are.
    /// </summary>
    private bool IsCollapsable(TreeModelNode node)
    {
      if (IsSectionNode(node))
        return false;

      return myDescriptor.RootNodesCollapsable || myDescriptor.Model.GetNodeContainer(node) != null;
    }

    private bool IsSectionNode([NotNull] TreeModelNode node)
    {
      return node.DataValue is TreeSection;
    }

    private Style SelectRowStyle([NotNull] TreeModelNode node)
    {
      return IsSectionNode(node) ? mySectionRowStyle : myDefaultRowStyle;
    }

    [NotNull]
    public IDisposable UsingAccessBrackets()
    {
      return View.UsingAccessBrackets();
    }

    /// <summary>
    /// Does nothing when the descriptor has no quick search. The filter event uses FireIncoming and
    /// the highlighting event uses FireIncomingDontProlongate.
    /// </summary>
    public void QueueQuickSearchUpdate()
    {
      if (!myDescriptor.QuickSearchSupported)
        return;

      if (mySearchGroupingEvent == null)
        mySearchGroupingEvent = myApplication.ShellLocks.CreateGroupingEvent(myLifetime, "UpdateFilter", ourQuickSearchDelay, UpdateFilter);
      if (myHighlightingGroupingEvent == null)
        myHighlightingGroupingEvent = myApplication.ShellLocks.CreateGroupingEvent(myLifetime, "UpdateHighlighting", ourHighlightingDelay, UpdateHighlightings);
      mySearchGroupingEvent.FireIncoming();
      myHighlightingGroupingEvent.FireIncomingDontProlongate();
    }

    private void OnQuickSearch()
    {
      UpdateFilter();
    }

    /// <summary>
    /// Blank or whitespace text removes the filter and cancels any pending children-changed
    /// refresh, since there is nothing left to reapply.
    /// </summary>
    private void UpdateFilter()
    {
      var filterText = GetFilterTextOrNull();
      if (filterText.IsNullOrWhitespace())
      {
        myTreeGridView.Filter = null;
        myChildrenChangedReactionGroupingEvent.CancelIncoming();
        return;
      }

      // The filter is not built until the returned preparation completes.
      var quickSearchPreparation = myDescriptor.PrepareQuickSearch(filterText, JetFunc<bool>.False);
      // The filter is replaced only when the descriptor's preparation completes, and only if the
      // box still holds the text it was started with; a later edit or clear has its own update.
      quickSearchPreparation.GetAwaiter().OnCompleted(() =>
      {
        // Ordinal string comparison: if preparation for "ab" finishes after the box already reads
        // "abc", this result is dropped and the "abc" update sets the filter.
        if (GetFilterTextOrNull() != filterText)
          return;
        myTreeGridView.Filter = new DelegateFilterDescriptor<TreeModelNode>(node => myDescriptor.IsQuickSearchAccepted(node, filterText));
        // A fresh filter already reflects the current children, so a pending children-changed
        // refresh is dropped.
        myChildrenChangedReactionGroupingEvent.CancelIncoming();
      });
    }

    /// <summary>
    /// Uses IsNullOrEmpty, unlike UpdateFilter's whitespace check, so text of only spaces clears
    /// the filter but still installs a highlighter.
    /// </summary>
    private void UpdateHighlightings()
    {
      var filterText = GetFilterTextOrNull();
      if (!string.IsNullOrEmpty(filterText))
      {
        Highlighting.SetHighlighter(this, new DelegateHighlighter((element, text) =>
        {
          // After the lifetime ends the highlighter returns no ranges instead of calling into the
          // descriptor.
          if (myLifetime.IsTerminated)
            return EmptyList<HighlightedRange>.InstanceList;
          // The row is found by walking up from the highlighted element; text outside a tree grid
          // row, or in a row whose item is not a TreeModelNode, gets no ranges.
          var row = element.FindVisualAncestor<TreeGridRow>();
          var rowNode = row?.Item as TreeModelNode;
          // Offset 0 is passed, so ranges are computed against the element's whole text.
          return rowNode == null ? EmptyList<HighlightedRange>.InstanceList : myDescriptor.GetQuickSearchHighlightings(rowNode, 0, text, filterText);
        }));
      }
      else
        Highlighting.SetHighlighter(this, null);
    }

    [CanBeNull]
    private string GetFilterTextOrNull()
    {
      // Comes straight from the search box, so both filter and highlighting always see its current
      // text.
      return mySearchTextBox.Text;
    }

    /// <summary>
    /// Runs inside the view's access brackets. Ancestors are expanded first so the target's row
    /// exists before it is focused and selected; the options stop at huge parents and do not fall
    /// back to an ancestor.
    /// </summary>
    public void FocusOn([NotNull] TreeModelNode targetNode)
    {
      using (UsingAccessBrackets())
      {
        myTreeGridView.ExpandTo(targetNode);
        myTreeGridView.Focus(targetNode, FocusOptions.StopAtHugeParents | FocusOptions.NoFallbackToAncestors);
        myTreeGridView.SelectedItem = targetNode;
      }
    }
  }
}
