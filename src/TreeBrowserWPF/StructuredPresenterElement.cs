/*
 * A WPF control that shows one tree node as a horizontal row. The row holds icons placed before
 * the text, then the rich text, then icons placed after the text, with 3x3 spacers between them.
 * The presenter comes from a dependency property and the node from DataContext. A change to either
 * one schedules a full rebuild through the reentrancy-guard delegate given at construction,
 * instead of rebuilding in place.
 */
using JetBrains.Annotations;
using System;
using JetBrains.Application.UI.Controls.Utils;
using JetBrains.Util.dataStructures;
using JetBrains.TextControl.ErrorStripeToolTip;
using JetBrains.UI.Controls;
using JetBrains.UI.Avalon.Brushes;
using JetBrains.UI.Icons;
using JetBrains.Application.UI.TreeModels;
using JetBrains.Application.UI.Controls.TreeView;

namespace JetBrains.Platform.UIInteractive.Ide.TreeBrowserWPF;

public class StructuredPresenterElement : CustomVisualsControl<System.Windows.Controls.StackPanel>
{
    /// <summary>
    /// The metadata callback does nothing. Rebuilds are triggered from OnPropertyChanged instead.
    /// </summary>
    public static readonly System.Windows.DependencyProperty StructuredPresenterProperty = System.Windows.DependencyProperty.Register("StructuredPresenter", typeof(StructuredPresenter<TreeModelNode, IPresentableItem>), typeof(StructuredPresenterElement), new System.Windows.PropertyMetadata(null, (d, e) => { }));
    public StructuredPresenter<TreeModelNode, IPresentableItem> StructuredPresenter
    {
        get { return (StructuredPresenter<TreeModelNode, IPresentableItem>)(base.GetValue(StructuredPresenterProperty)); }
        set { base.SetValue(StructuredPresenterProperty, value); }
    }

    /// <summary>
    /// This delegate receives a name and an action taking a bool. Its bool result is ignored here.
    /// </summary>
    readonly Func<string, Action<bool>, bool> myReentrancyGuardExecuteOrQueueOrMerge;

    public StructuredPresenterElement([NotNull] Func<string, Action<bool>, bool> reentrancyGuardExecuteOrQueueOrMerge)
  {
    myReentrancyGuardExecuteOrQueueOrMerge = reentrancyGuardExecuteOrQueueOrMerge;
    Panel.Orientation = System.Windows.Controls.Orientation.Horizontal;
  }

    protected override void OnPropertyChanged(System.Windows.DependencyPropertyChangedEventArgs e)
    {
        base.OnPropertyChanged(e);
        if (e.Property == StructuredPresenterProperty || e.Property == System.Windows.FrameworkElement.DataContextProperty)
        {
            // The same fixed name is passed on every change, and the action ignores its bool
            // argument.
            myReentrancyGuardExecuteOrQueueOrMerge("StructuredPresenterElement.Update()", _ => Update());
        }
    }

    private void Update()
  {
    // Children are cleared first, so a missing presenter or a non-node DataContext leaves the
    // panel empty instead of stale.
    Panel.Children.Clear();
    if (StructuredPresenter == null) return;

    var node = DataContext as TreeModelNode;
    if (node == null) return;

        FrugalLocalList<System.Windows.UIElement> list = new();
        var item = new PresentableItem();

    // The presenter fills a fresh item using a default PresentationState.
    StructuredPresenter.UpdateItem(node, item, new PresentationState());

    //images before text
    for (int i = 0; i < item.Images.Count; i++)
    {
      PresentableItemImage image = item.Images[i];
      if (image.Placement == ImagePlacement.BeforeText)
            {
                list.Add(new ThemedIconViewImage(image.Icon)
                {
                    VerticalAlignment = System.Windows.VerticalAlignment.Center,
                    ToolTip = image.ToolTipText
                });
            }
    }

        list.Add(new RichTextPresenter(item.RichText) { VerticalAlignment = System.Windows.VerticalAlignment.Center });

    //images after text
    for (int i = item.Images.Count - 1; i >= 0; i--)
    {
      // After-text images are walked in reverse. With after-text images A then B, the row reads
      // text, B, A.
      PresentableItemImage image = item.Images[i];
      if (image.Placement == ImagePlacement.AfterText)
      {
                list.Add(new ThemedIconViewImage(image.Icon) { ToolTip = image.ToolTipText });
            }
    }

    //panel
    for(int i = 0; i < list.Count; i++)
      {
            // A spacer goes between neighbours only, never before the first element. For example,
            // 3 elements give 2 spacers and 5 children.
            if (i > 0)
            {
                Panel.Children.Add(new System.Windows.FrameworkElement() { Width = 3, Height = 3 });
            }
            Panel.Children.Add(list[i]);
      }
  }
}
