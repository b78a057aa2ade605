// Stand-in for the host platform, used only by the WPF views (built, not run: WPF does not run on
// Mono here): the host's controls, element helpers and value converters.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using JetBrains.UI.Icons;

namespace JetBrains.UI.Controls
{
  /// <summary>A search box for the quick search of a view; it may hide itself while it is empty.</summary>
  public class SearchTextBox : Control
  {
    public static readonly DependencyProperty AutoHideProperty = DependencyProperty.Register("AutoHide", typeof(bool), typeof(SearchTextBox), new PropertyMetadata(false));

    public bool AutoHide
    {
      get => (bool) GetValue(AutoHideProperty);
      set => SetValue(AutoHideProperty, value);
    }

    public string Text { get; set; }
    public string LabelText { get; set; }
    public bool ShowPinButton { get; set; }
    public Visibility AutoHideButtonEnabled { get; set; }

    /// <summary>The element whose typing goes into the box.</summary>
    public UIElement ListenKeyboardOn { get; set; }

    /// <summary>The element whose typing goes into the box, for the revised views.</summary>
    public UIElement ListenOn { get; set; }

    public event EventHandler Search;
  }

  /// <summary>An element that draws through one panel of its own.</summary>
  public class CustomVisualsControl<TPanel> : FrameworkElement where TPanel : UIElement, new()
  {
    public TPanel Panel { get; } = new TPanel();
  }

  public class RichTextPresenter : Control
  {
    public RichTextPresenter(JetBrains.UI.RichText.RichText richText)
    {
      RichText = richText;
    }

    public JetBrains.UI.RichText.RichText RichText { get; }
    public bool IsAutoContrasted { get; set; }
    public TextWrapping TextWrapping { get; set; }
    public TextTrimming TextTrimming { get; set; }
  }

  /// <summary>Shows a themed icon.</summary>
  public class ThemedIconViewImage : Image
  {
    public ThemedIconViewImage(IconId icon)
    {
      Icon = icon;
    }

    public IconId Icon { get; }
  }
}

namespace JetBrains.UI.Controls.Misc
{
  public class MetroBusyIndicator : Control
  {
    public bool IsBusy { get; set; }
  }
}

namespace JetBrains.UI.Extensions
{
  public static class FrameworkElementEx
  {
    /// <summary>Places the element in the given cell of its grid.</summary>
    public static T InGrid<T>(this T element, int column = 0, int row = 0, int colSpan = 1, int rowSpan = 1) where T : UIElement
    {
      Grid.SetColumn(element, column);
      Grid.SetRow(element, row);
      Grid.SetColumnSpan(element, colSpan);
      Grid.SetRowSpan(element, rowSpan);
      return element;
    }

    public static void AddChild(this Panel panel, UIElement child) => panel.Children.Add(child);

    /// <summary>The nearest element of the given type above this one in the visual tree, or null.</summary>
    public static T FindVisualAncestor<T>(this DependencyObject element) where T : DependencyObject
    {
      for (var current = VisualTreeHelper.GetParent(element); current != null; current = VisualTreeHelper.GetParent(current))
      {
        if (current is T ancestor)
          return ancestor;
      }
      return null;
    }

    /// <summary>The first element of the given type below this one in the visual tree, or null.</summary>
    public static T FindDescendant<T>(this DependencyObject element) where T : DependencyObject => element.FindDescendants<T>().FirstOrDefault();

    /// <summary>Every element of the given type below this one in the visual tree, depth first.</summary>
    public static IEnumerable<T> FindDescendants<T>(this DependencyObject element) where T : DependencyObject
    {
      for (var i = 0; i < VisualTreeHelper.GetChildrenCount(element); i++)
      {
        var child = VisualTreeHelper.GetChild(element, i);
        if (child is T descendant)
          yield return descendant;
        foreach (var nested in child.FindDescendants<T>())
          yield return nested;
      }
    }
  }

  public class StyleSelectorDelegate : StyleSelector
  {
    private readonly Func<object, DependencyObject, Style> mySelectStyle;

    public StyleSelectorDelegate(Func<object, DependencyObject, Style> selectStyle)
    {
      mySelectStyle = selectStyle;
    }

    public override Style SelectStyle(object item, DependencyObject container) => mySelectStyle(item, container);
  }

  /// <summary>A data template whose content is made by a delegate.</summary>
  public class DataTemplateDelegate : DataTemplate
  {
    public DataTemplateDelegate(Func<UIElement> createElement)
    {
    }
  }

  public static class UriHelpers
  {
    /// <summary>The pack URI of a resource file of the given assembly.</summary>
    public static Uri MakeUri(string path, Assembly assembly) => new Uri("pack://application:,,,/" + assembly.GetName().Name + ";component/" + path);
  }
}

namespace JetBrains.UI.Wpf.Converters
{
  public class DelegateValueConverter : IValueConverter
  {
    private readonly Func<object, object> myConvert;
    private readonly Func<object, object> myConvertBack;

    public DelegateValueConverter(Func<object, object> convert, Func<object, object> convertBack)
    {
      myConvert = convert;
      myConvertBack = convertBack;
    }

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) => myConvert(value);

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => myConvertBack(value);
  }
}

namespace JetBrains.Platform.UIInteractive
{
  // This converter sits here, not with the other converters, because a view that imports
  // JetBrains.UI.Wpf.Converters also imports System.Windows.Controls, whose converter of the same
  // name would make the name ambiguous there. A type in an enclosing namespace is found before
  // the imported ones.
  /// <summary>Shows for true; for anything else gives NonVisibleValue.</summary>
  public class BooleanToVisibilityConverter : IValueConverter
  {
    public Visibility NonVisibleValue { get; set; } = Visibility.Collapsed;

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) => value is true ? Visibility.Visible : NonVisibleValue;

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => value is Visibility.Visible;
  }
}
