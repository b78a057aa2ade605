/*
 * Shows the TreeModelNode held in the control's DataContext inside a tree grid row, as a Grid
 * holding an optional checkbox, left icons, rich text and right icons. Rebuilding is lazy: changes
 * to the data context, the presenter or the row's state first set a pending flag with
 * InvalidateContent, then UpdateContentOrQueue tries RebuildContent through the action invocator
 * and hands the presenter to the host's queue when that fails. RebuildContent does nothing unless
 * an update is pending; it runs inside the access brackets, lets the StructuredPresenter fill a
 * PresentableItem for the current row state, and skips relayout when the item equals the previous
 * one. Row focus, selection and expansion are tracked only between Loaded and Unloaded, and the
 * text gets a tooltip when it is trimmed or outside its scroll viewer.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using JetBrains.Annotations;
using JetBrains.Application.UI.Controls.TreeGrid;
using JetBrains.Application.UI.Controls.TreeView;
using JetBrains.Application.UI.Controls.Utils;
using JetBrains.Application.UI.TreeModels;
using JetBrains.DataFlow;
using JetBrains.UI.Controls;
using JetBrains.UI.Controls.TreeGrid;
using JetBrains.UI.Extensions;
using JetBrains.UI.Icons;
using JetBrains.UI.RichText;
using JetBrains.Util;
using JetBrains.Util.dataStructures;
using JetBrains.Util.Logging;

namespace JetBrains.Platform.UIInteractive.Ide.TreeGridBrowser
{
  public class TreeModelNodePresenter : CustomVisualsControl<Grid>
  {
    /// <summary>
    /// Once terminated, content updates and checkbox writes stop.
    /// </summary>
    private readonly Lifetime myLifetime;
    private readonly JetBrains.Application.Threading.IShellLocks myShellLocks;
    private readonly Func<IDisposable> myAccessBrackets;
    private readonly IActionInvocator myActionInvocator;
    private readonly ITreeModelNodePresenterHost myHost;

    // ReSharper disable once InconsistentNaming
    public StructuredPresenter<TreeModelNode, IPresentableItem> StructuredPresenter
    {
      get { return myStructuredPresenter; }
      // Assigning the same instance does nothing; a new one is followed by an immediate or queued
      // rebuild, because InvalidateContent alone only sets the pending flag.
      set
      {
        if (myStructuredPresenter == value) return;
        myStructuredPresenter = value;
        InvalidateContent();
        UpdateContentOrQueue();
      }
    }
    private StructuredPresenter<TreeModelNode, IPresentableItem> myStructuredPresenter;
    /// <summary>
    /// Passed to the row's text presenter; the tooltip copy of the text always uses true.
    /// </summary>
    private readonly bool myIsAutoContrasted;

    private TreeModelNode myCurrentlyPresentedModelNode;
    /// <summary>
    /// Starts true so that the first RebuildContent builds content.
    /// </summary>
    private bool myUpdatePending = true;

    private bool myCheckable;
    private CheckBox myCheckBox;
    private readonly Func<TreeModelNode, bool?> myGetCheckedState;
    private readonly Action<TreeModelNode, bool> mySetCheckedState;
    /// <summary>
    /// Set while UpdateCheckedState writes IsChecked, so the Checked and Unchecked handlers do not
    /// push that value back through mySetCheckedState.
    /// </summary>
    private bool mySkipCheckBoxChanging;

    /// <summary>
    /// Row state passed to UpdateItem; replaced only when a new state differs from it.
    /// </summary>
    private PresentationState myCurrentPresentationState = new PresentationState();
    private TreeGridRow myTreeGridRow;
    /// <summary>
    /// Last item that was laid out; a rebuild that yields an equal item keeps the existing
    /// children.
    /// </summary>
    private PresentableItem myPreviousPresentableItem;

    public TreeModelNodePresenter([NotNull] Lifetime lifetime,
      [NotNull] JetBrains.Application.Threading.IShellLocks shellLocks,
      [NotNull] StructuredPresenter<TreeModelNode, IPresentableItem> structuredPresenter,
      bool isAutoContrasted,
      [NotNull] IActionInvocator actionInvocator,
      [NotNull] ITreeModelNodePresenterHost host,
      // capture read lock to access model or leafs
      [NotNull] Func<IDisposable> accessBrackets,
      bool checkable, Func<TreeModelNode, bool?> getCheckedState, Action<TreeModelNode, bool> setCheckedState)
    {
      // A transparent rather than null background lets the whole panel receive mouse input.
      Panel.Background = Brushes.Transparent;
      myLifetime = lifetime;
      myShellLocks = shellLocks;
      myStructuredPresenter = structuredPresenter;
      myIsAutoContrasted = isAutoContrasted;
      myActionInvocator = actionInvocator;
      myHost = host;
      myAccessBrackets = accessBrackets;

      myCheckable = checkable;
      myGetCheckedState = getCheckedState;
      mySetCheckedState = setCheckedState;
      
      DataContextChanged += OnDataContextChanged;
      Loaded += OnLoaded;
      Unloaded += OnUnloaded;
    }

    /// <summary>
    /// Detaching from the row keeps the presenter from reacting to a row it no longer belongs to;
    /// content is only marked stale here and is rebuilt after the next load.
    /// </summary>
    private void OnUnloaded(object s, RoutedEventArgs a)
    {
      if (myTreeGridRow != null)
      {
        myTreeGridRow.GotFocus -= OnTreeGridRowStateChanged;
        myTreeGridRow.LostFocus -= OnTreeGridRowStateChanged;
        myTreeGridRow.IsSelectedChanged -= OnTreeGridRowStatePropertyChanged;
        myTreeGridRow.IsExpandedChanged -= OnTreeGridRowStatePropertyChanged;
        myTreeGridRow = null;
      }

      InvalidateContent();
    }

    private void OnLoaded(object s, RoutedEventArgs a)
    {
      // Without a row ancestor only a warning is logged, and the presentation state stays at its
      // default.
      myTreeGridRow = this.FindVisualAncestor<TreeGridRow>();
      if (myTreeGridRow == null)
      {
        Logger.LogMessage(LoggingLevel.WARN, "TreeGridRow is expected by TreeModelNodePresenter amoung its ancenstors. There is no one, it can lead issues");
      }
      else
      {
        myTreeGridRow.GotFocus += OnTreeGridRowStateChanged;
        myTreeGridRow.LostFocus += OnTreeGridRowStateChanged;
        myTreeGridRow.IsSelectedChanged += OnTreeGridRowStatePropertyChanged;
        myTreeGridRow.IsExpandedChanged += OnTreeGridRowStatePropertyChanged;

        // Captures the real row state before the first build; if the state differs this may
        // already rebuild, and the call below then finds nothing pending.
        UpdatePresentationState();
      }

      UpdateContentOrQueue();
    }

    /// <summary>
    /// Rebuilds synchronously only when the content model read lock is already held, so measuring
    /// sees current children; otherwise the scheduled update does the work.
    /// </summary>
    protected override Size MeasureOverride(Size constraint)
    {
      if (myShellLocks.ContentModelLocks.IsReadLockHeld)
      {
        RebuildContent();
      }
      return base.MeasureOverride(constraint);
    }

    private void OnTreeGridRowStatePropertyChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
      UpdatePresentationState();
    }

    private void OnTreeGridRowStateChanged(object sender, object e)
    {
      UpdatePresentationState();
    }

    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs dependencyPropertyChangedEventArgs)
    {
      InvalidateContent();
      if (IsLoaded)
        UpdateContentOrQueue();
    }

    /// <summary>
    /// Only marks content stale; a caller has to follow it with UpdateContentOrQueue or wait for a
    /// queued rebuild or a measure pass.
    /// </summary>
    public void InvalidateContent()
    {
      if (myUpdatePending)
        return;
      myUpdatePending = true;
    }

    public void UpdateContentOrQueue()
    {
      if (myLifetime.IsTerminated) return;

      // When the invocator cannot run RebuildContent now, the host queue runs it later.
      var scheduled = myActionInvocator.TryExecute(RebuildContent);
      if (!scheduled)
      {
        myHost.ScheduleUpdate(this);
      }
    }
    
    
    /// <summary>
    /// Queues without first trying to run now and without setting the pending flag, so the queued
    /// rebuild does nothing unless the content was invalidated.
    /// </summary>
    public void QueueContentUpdate()
    {
      myHost.ScheduleUpdate(this);
    }

    public PresentationState GetCurrentPresentationState()
    {
      return myCurrentPresentationState;
    }

    /// <summary>
    /// Entry point for every rebuild path: the invocator, the host's pump and the measure pass.
    /// </summary>
    public void RebuildContent()
    {
      if (myLifetime.IsTerminated) return;
      if (!myUpdatePending) return;

      

      using (myAccessBrackets())
      {
        // The flag is cleared before the checks below, so a missing presenter or a data context
        // that is not a node still uses up the pending update.
        myUpdatePending = false;

        if (myStructuredPresenter == null)
          return;

        var modelNode = DataContext as TreeModelNode;
        myCurrentlyPresentedModelNode = modelNode;

        if (modelNode == null)
          return;

        var presentationItem = new PresentableItem();
        myStructuredPresenter.UpdateItem(modelNode, presentationItem, myCurrentPresentationState);

        // The equality shortcut applies only when the row is not checkable or the checkbox is
        // already in the panel, so a checkable row always gets a full layout the first time; on a
        // skip the checkbox is still refreshed.
        if (!myCheckable || (myCheckable && Panel.Children.OfType<CheckBox>().Any()))
        {
          // skip redundand changes, otherwise later row can be selected mistakenly
          if (IsEqual(presentationItem, myPreviousPresentableItem))
          {
            UpdateCheckedState();
            return;
          }
        }

        myPreviousPresentableItem = presentationItem;


        // Columns run in this order: checkbox, left images, text, right images.
        var contents = new FrugalLocalList<UIElement>();
        int indexOfCentralItem = -1;

        if (myCheckable)
        {
          if (myCheckBox == null)
          {
            // Not focusable, so clicking the checkbox does not take keyboard focus from the row.
            myCheckBox = new CheckBox {VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 3, 0), Focusable = false};
            // The initial value is set before the handlers are attached, so it is not written back
            // to the model.
            myCheckBox.IsChecked = myGetCheckedState(modelNode);
            myCheckBox.Checked += OnCheckBoxCheckedChanged;
            myCheckBox.Unchecked += OnCheckBoxCheckedChanged;
          }
          else
          {
            UpdateCheckedState();
          }

          contents.Add(myCheckBox);
        }

        for (var i = 0; i < presentationItem.Images.Count; i++)
        {
          var image = presentationItem.Images[i];
          if (image.Placement != ImagePlacement.Left)
          {
            continue;
          }

          contents.Add(new ThemedIconViewImage(image.Icon)
                       {
                           VerticalAlignment = VerticalAlignment.Center,
                           ToolTip = string.IsNullOrEmpty(image.ToolTipText) ? null : image.ToolTipText,
                           Margin = new Thickness(0, 0, 3, 0)
                       });
        }

        // A new text presenter is made on every full rebuild, and each one gets its own tooltip
        // handler.
        var richTextPresenter = CreateRichTextPresenter(
          presentationItem.RichText, myIsAutoContrasted, TextTrimming.CharacterEllipsis);
        richTextPresenter.MouseEnter += OnRichTextPresenterMouseEnter;
        indexOfCentralItem = contents.Count;
        contents.Add(richTextPresenter);

        // Right images are walked in reverse, so with Right images R1 then R2 the columns after
        // the text are R2, R1.
        for (var i = presentationItem.Images.Count - 1; i >= 0; i--)
        {
          var image = presentationItem.Images[i];
          if (image.Placement != ImagePlacement.Right) continue;

          contents.Add(new ThemedIconViewImage(image.Icon)
                       {
                           ToolTip = string.IsNullOrEmpty(image.ToolTipText) ? null : image.ToolTipText,
                           Margin = new Thickness(3, 0, 0, 0)
                       });
        }

        // The children are rebuilt from scratch here; the checkbox instance is reused across
        // rebuilds.
        Panel.Children.Clear();
        Panel.ColumnDefinitions.Clear();

        for (var i = 0; i < contents.Count; i++)
        {
          // The text takes the remaining width only when it is the last column: checkbox, left
          // icon and text give Auto, Auto, Star, but one right icon after the text makes every
          // column Auto.
          var width = i == indexOfCentralItem && i == contents.Count - 1
                        ? new GridLength(1, GridUnitType.Star)
                        : new GridLength(1, GridUnitType.Auto);

          Panel.ColumnDefinitions.Add(new ColumnDefinition {Width = width});
          contents[i].InGrid(i, 0);
          Panel.Children.Add(contents[i]);
        }
      }
    }

    /// <summary>
    /// Two items are equal when their rich text is equal and their image lists match element by
    /// element in order; two nulls are equal.
    /// </summary>
    private static bool IsEqual(PresentableItem a, PresentableItem b)
    {
      if (a == null && b == null)
        return true;

      if (a == null || b == null)
        return false;

      if (!Equals(a.RichText, b.RichText))
        return false;

      if (!IsEqual(a.Images, b.Images))
        return false;

      return true;
    }

    private static bool IsEqual(Collection<PresentableItemImage> a, Collection<PresentableItemImage> b)
    {
      if (a == null && b == null)
        return true;

      if (a == null || b == null)
        return false;

      if (a.Count != b.Count)
        return false;

      for (var i = 0; i < a.Count; i++)
      {
        if (!Equals(a[i], b[i]))
          return false;
      }
      return true;
    }

    /// <summary>
    /// An indeterminate (null) IsChecked is written as false, and the value is read when the queued
    /// action runs, not when the event fired.
    /// </summary>
    private void OnCheckBoxCheckedChanged(object sender, EventArgs args)
    {
      if (myLifetime.IsTerminated) return;
      if (mySkipCheckBoxChanging) return;

      var node = DataContext as TreeModelNode;
      if (node != null)
        myActionInvocator.ExecuteOrQueue(() => mySetCheckedState(node, myCheckBox.IsChecked ?? false));
    }


    /// <summary>
    /// Does nothing until the first full rebuild of a checkable row has created the checkbox.
    /// </summary>
    public void UpdateCheckedState()
    {
      if (myCheckBox == null)
        return;

      var node = DataContext as TreeModelNode;
      if (node == null)
        return;

      mySkipCheckBoxChanging = true;
      try
      {
        myCheckBox.IsChecked = myGetCheckedState(node);
      }
      finally
      {
        mySkipCheckBoxChanging = false;
      }
    }

    public TreeModelNode GetPresentedNodeOrNull()
    {
      return DataContext as TreeModelNode;
    }

    private void UpdatePresentationState()
    {
      if (myTreeGridRow == null)
        return;

      // Built fresh from the row and compared by Equals, so only a real change invalidates the
      // content and triggers a rebuild.
      var state = new PresentationState
      {
        Expanded = myTreeGridRow.IsExpanded,
        Focused = myTreeGridRow.IsFocused,
        Selected = myTreeGridRow.IsSelected
      };

      if (!Equals(state, myCurrentPresentationState))
      {
        myCurrentPresentationState = state;
        OnPresentationStateChanged();
      }
    }

    private void OnPresentationStateChanged()
    {
      InvalidateContent();
      UpdateContentOrQueue();
    }

    /// <summary>
    /// Measuring with infinite space gives the untrimmed text width; when the actual width covers
    /// it and the text lies inside its scroll viewer, any tooltip is removed.
    /// </summary>
    private void OnRichTextPresenterMouseEnter(object sender, MouseEventArgs e)
    {
      var textPresenter = (RichTextPresenter)sender;
      var text = textPresenter.RichText;
      textPresenter.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
      var desiredWidth = textPresenter.DesiredSize.Width;
      if (textPresenter.ActualWidth >= desiredWidth && !IsOutOfScrollView(textPresenter))
      {
        textPresenter.ToolTip = null;
        return;
      }
      
      // The tooltip is made only once per text presenter, showing the full text untrimmed and
      // auto-contrasted.
      if (textPresenter.ToolTip == null)
      {
        var toolTip = new ToolTip();
        toolTip.CustomPopupPlacementCallback += OnCustomPopupPlacementCallback;
        toolTip.Content = CreateRichTextPresenter(text, true, TextTrimming.None);

        textPresenter.ToolTip = toolTip;

        ToolTipService.SetPlacement(textPresenter, PlacementMode.Custom);
        ToolTipService.SetShowOnDisabled(textPresenter, true);
        ToolTipService.SetInitialShowDelay(textPresenter, 1000);
      }
    }

    /// <summary>
    /// Compares screen rectangles of the scroll viewer and the text, with the viewer grown by 1 on
    /// each side as a tolerance.
    /// </summary>
    private bool IsOutOfScrollView(RichTextPresenter richTextPresenter)
    {
      var scrollViewer = richTextPresenter.FindVisualAncestor<ScrollViewer>();
      if (scrollViewer == null) return false;

      try
      {
        var scrollViewerRect = new Rect(
          scrollViewer.PointToScreen(new Point()),
          scrollViewer.PointToScreen(new Point(scrollViewer.RenderSize.Width, scrollViewer.RenderSize.Height)));

        var contentRect = new Rect(
          richTextPresenter.PointToScreen(new Point()),
          richTextPresenter.PointToScreen(new Point(richTextPresenter.DesiredSize.Width, richTextPresenter.DesiredSize.Height)));
        
        scrollViewerRect.Inflate(new Size(1, 1));
        return !scrollViewerRect.Contains(contentRect);
      }
      catch (Exception e)
      {
        Logger.LogException(e);
        return true;
      }
    }
    
    /// <summary>
    /// Places the popup at the target's left edge and centres it vertically: a 20-high target and a
    /// 30-high popup give a y offset of -5.
    /// </summary>
    private CustomPopupPlacement[] OnCustomPopupPlacementCallback(Size popupSize, Size targetSize, Point offset)
    {
      var result = new CustomPopupPlacement(new Point(
        0,(targetSize.Height - popupSize.Height) / 2),
        PopupPrimaryAxis.Horizontal);
      return new[] { result };
    }

    /// <summary>
    /// Virtual, so a subclass can change how both the row text and the tooltip copy of it are
    /// presented.
    /// </summary>
    protected virtual RichTextPresenter CreateRichTextPresenter(RichText richText, bool isAutoContrasted, TextTrimming textTrimming)
    {
      return new RichTextPresenter(richText)
                              {
                                  IsAutoContrasted = isAutoContrasted,
                                  VerticalAlignment = VerticalAlignment.Center,
                                  TextWrapping = TextWrapping.NoWrap,
                                  TextTrimming = textTrimming,
                                  Background = Brushes.Transparent
                              };
    }
  }
}
