// Stand-in for the host platform, used only by the WPF views (built, not run: WPF does not run on
// Mono here): popup window contexts, the anchors and layouters that place popups, and the data
// rules that views offer through the element tree.
using System;
using System.Collections.Generic;
using System.Windows;
using JetBrains.Application.DataContext;
using JetBrains.Application.Interop.NativeHook;
using JetBrains.Application.UI.Actions.ActionManager;
using JetBrains.Application.UI.PopupLayout;
using JetBrains.DataFlow;
using JetBrains.UI;
using JetBrains.UI.PopupLayout;

namespace JetBrains.UI
{
  /// <summary>Where a popup goes relative to its anchor, horizontally and vertically.</summary>
  public class Anchoring2D
  {
    /// <summary>Below the anchor, or above it when there is no room below.</summary>
    public static readonly Anchoring2D AnchorBottomOrTop = new Anchoring2D();

    private Anchoring2D()
    {
    }
  }
}

namespace JetBrains.Application.UI.PopupLayout
{
  /// <summary>Places a popup window on the screen.</summary>
  public interface IPopupLayouter
  {
  }

  /// <summary>The context in which a popup opens: it tells where the popup goes.</summary>
  public abstract class PopupWindowContext
  {
    protected PopupWindowContext(Lifetime lifetime, IActionManager actionManager)
    {
      Lifetime = lifetime;
      ActionManager = actionManager;
    }

    public Lifetime Lifetime { get; }
    public IActionManager ActionManager { get; }

    public abstract IPopupLayouter CreateLayouter(Lifetime lifetime);
  }

  /// <summary>Makes a popup window context for a lifetime when a popup is about to open.</summary>
  public class PopupWindowContextSource
  {
    public PopupWindowContextSource(Func<Lifetime, PopupWindowContext> create)
    {
      Create = create;
    }

    public Func<Lifetime, PopupWindowContext> Create { get; }
  }

  /// <summary>Opens popups at the mouse position.</summary>
  public class MousePositionPopupWindowContext : PopupWindowContext
  {
    public MousePositionPopupWindowContext(Lifetime lifetime) : base(lifetime, null)
    {
    }

    public override IPopupLayouter CreateLayouter(Lifetime lifetime) =>
      new DockingLayouter(lifetime, StaticAnchoringRect.FromCurrentMousePosition(lifetime), Anchoring2D.AnchorBottomOrTop);
  }
}

namespace JetBrains.UI.PopupLayout
{
  /// <summary>The screen rectangle that a popup is placed against.</summary>
  public interface IAnchoringRect
  {
  }

  /// <summary>Anchors at a fixed point on the screen.</summary>
  public class StaticAnchoringRect : IAnchoringRect
  {
    public StaticAnchoringRect(Lifetime lifetime, Point screenPoint)
    {
    }

    public static StaticAnchoringRect FromCurrentMousePosition(Lifetime lifetime)
    {
      var position = System.Windows.Forms.Control.MousePosition;
      return new StaticAnchoringRect(lifetime, new Point(position.X, position.Y));
    }
  }

  /// <summary>Anchors at a WPF element, following it as it moves.</summary>
  public class AvalonAnchoringRect : IAnchoringRect
  {
    public AvalonAnchoringRect(Lifetime lifetime, UIElement element, IWindowsHookManager windowsHookManager)
    {
    }
  }

  /// <summary>Docks the popup to its anchor.</summary>
  public class DockingLayouter : IPopupLayouter
  {
    public DockingLayouter(Lifetime lifetime, IAnchoringRect anchor, Anchoring2D anchoring)
    {
    }
  }
}

namespace JetBrains.Application.UI.DataContext
{
  /// <summary>An element that offers data rules to the data context built around it.</summary>
  public interface IDataRuleProvider
  {
    IEnumerable<IDataRule> GetDataRules();
  }

  public static class UIDataConstants
  {
    public static readonly DataConstant<PopupWindowContextSource> PopupWindowContextSource = new DataConstant<PopupWindowContextSource>("PopupWindowContextSource");
  }
}

namespace JetBrains.UI.DataContext
{
  /// <summary>
  /// Bubbles up the element tree to collect the data rules of the elements from the one that
  /// raised it; each element adds its own rules.
  /// </summary>
  public class GetDataRulesEventArgs : RoutedEventArgs
  {
    public delegate void GetDataRulesEventHandler(object sender, GetDataRulesEventArgs args);

    public static readonly RoutedEvent GetDataRulesEvent = EventManager.RegisterRoutedEvent("GetDataRules", RoutingStrategy.Bubble, typeof(GetDataRulesEventHandler), typeof(GetDataRulesEventArgs));

    public GetDataRulesEventArgs() : base(GetDataRulesEvent)
    {
    }

    public IList<IDataRule> DataRules { get; } = new List<IDataRule>();
  }
}
