// Stand-in for the host platform, used only by the WPF views (built, not run: WPF does not run on
// Mono here): text highlighting in views, and the color themes and theming members of the views.
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using JetBrains.Application.UI.Components.Theming;
using JetBrains.Application.UI.Utils;
using JetBrains.DataFlow;
using JetBrains.UI.Theming;

namespace JetBrains.Application.UI.Utils
{
  /// <summary>Tells which text ranges to highlight in the elements of a view.</summary>
  public interface IHighlighingProvider
  {
    IEnumerable<HighlightedRange> GetHighlightings(UIElement element, string text);
    bool HasHighlightings(UIElement host);
    bool IsApplicable(UIElement host);
  }
}

namespace JetBrains.UI.TextHighlighting
{
  /// <summary>Highlights text in the elements under a root element; this stand-in highlights nothing.</summary>
  public class TextHighlighter
  {
    public TextHighlighter(Lifetime lifetime, FrameworkElement root, ITheming theming)
    {
    }

    public void Highlight(IHighlighingProvider provider)
    {
    }

    public void Undo()
    {
    }
  }
}

namespace JetBrains.UI.TextHighlighting.Attached
{
  /// <summary>Attached properties that set, for an element and the elements under it, what to highlight and with which brushes.</summary>
  public static class Highlighting
  {
    public static readonly DependencyProperty ForegroundProperty = DependencyProperty.RegisterAttached("Foreground", typeof(Brush), typeof(Highlighting), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.Inherits));
    public static readonly DependencyProperty BackgroundProperty = DependencyProperty.RegisterAttached("Background", typeof(Brush), typeof(Highlighting), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.Inherits));
    public static readonly DependencyProperty HighlighterProperty = DependencyProperty.RegisterAttached("Highlighter", typeof(DelegateHighlighter), typeof(Highlighting), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.Inherits));

    public static void SetForeground(DependencyObject element, Brush value) => element.SetValue(ForegroundProperty, value);

    public static void SetBackground(DependencyObject element, Brush value) => element.SetValue(BackgroundProperty, value);

    public static void SetHighlighter(DependencyObject element, DelegateHighlighter value) => element.SetValue(HighlighterProperty, value);
  }

  /// <summary>Gives the ranges to highlight in the text of an element from a delegate.</summary>
  public class DelegateHighlighter
  {
    public DelegateHighlighter(Func<UIElement, string, IEnumerable<HighlightedRange>> getHighlightings)
    {
      GetHighlightings = getHighlightings;
    }

    public Func<UIElement, string, IEnumerable<HighlightedRange>> GetHighlightings { get; }
  }
}

namespace JetBrains.UI.Theming
{
  public enum ThemeColor
  {
    SearchHighlightForeground,
    SearchHighlightBackground
  }
}

namespace JetBrains.Application.UI.Components.Theming
{
  /// <summary>A color theme; this stand-in holds no colors.</summary>
  public class ColorTheme
  {
  }

  public partial interface ITheming
  {
    ISimpleSignal ColorThemeChanged { get; }
    ColorTheme GetCurrentColorTheme();
  }

  public partial class Theming
  {
    public ISimpleSignal ColorThemeChanged { get; } = new SimpleSignal();

    public ColorTheme GetCurrentColorTheme() => new ColorTheme();
  }
}

namespace JetBrains.UI.Theming
{
  /// <summary>
  /// Kept apart from ITheming so that loading the theming, which the runnable jobs do, needs no WPF
  /// types.
  /// </summary>
  public static class ThemingEx
  {
    /// <summary>Stands for applying the theme's resources to the element; nothing is applied here.</summary>
    public static void PrepareFrameworkElement(this ITheming theming, FrameworkElement element)
    {
    }
  }
}

namespace JetBrains.UI.Extensions.ColorThemes
{
  public static class ColorThemeEx
  {
    public static Color GetWPFColor(this ColorTheme theme, ThemeColor color) => Colors.Transparent;
  }
}
