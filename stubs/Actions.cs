// Stand-in for the host platform: zones, component and action attributes, action interfaces and
// the internal windows menu with its diagnostic actions. These carry no behaviour of their own.
using System;
using JetBrains.Application.BuildScript.Application.Zones;
using JetBrains.Application.DataContext;
using JetBrains.Application.UI.Actions;
using JetBrains.Application.UI.ActionSystem.ActionsRevised.Menu;

namespace JetBrains.Application.BuildScript.Application.Zones
{
  [AttributeUsage(AttributeTargets.Class)]
  public sealed class ZoneMarkerAttribute : Attribute
  {
  }

  public interface IZone
  {
  }

  public interface IRequire<TZone> where TZone : IZone
  {
  }

  public interface IUIInteractiveZone : IZone
  {
  }

  public interface IInternalVisibilityZone : IZone
  {
  }
}

namespace JetBrains.DocumentModel
{
  public interface IDocumentModelZone : IZone
  {
  }
}

namespace JetBrains.Application.UI.Actions
{
  /// <summary>
  /// This stub carries nothing, unlike the platform's ActionPresentation, which holds the text and
  /// the enabled and visible state that an action's Update sets.
  /// </summary>
  public class ActionPresentation
  {
  }
}

namespace JetBrains.Application.UI.ActionSystem.ActionsRevised.Menu
{
  [AttributeUsage(AttributeTargets.Class)]
  public sealed class ActionAttribute : Attribute
  {
    public ActionAttribute(string text)
    {
      Text = text;
    }

    public string Text { get; }
    public string[] IdeaShortcuts { get; set; }
  }

  [AttributeUsage(AttributeTargets.Class)]
  public sealed class ActionGroupAttribute : Attribute
  {
  }

  public interface IAction
  {
  }

  /// <summary>Places the action or group last in the given group.</summary>
  public interface IInsertLast<TGroup>
  {
  }
}

namespace JetBrains.Application.UI.ActionsRevised.Menu
{
  public delegate bool DelegateUpdate();

  public delegate void DelegateExecute();

  public interface IExecutableAction : IAction
  {
    bool Update(IDataContext context, ActionPresentation presentation, DelegateUpdate nextUpdate);
    void Execute(IDataContext context, DelegateExecute nextExecute);
  }
}

namespace JetBrains.IDE.Internal
{
  public class InternalWindowsMenu : IAction
  {
  }
}

namespace JetBrains.Platform.UIInteractive.Text.TextControl.Diagnostics.TextControlDebugMonitor
{
  public class TextControlDebugMonitor_ShowAction : IAction
  {
  }
}

namespace JetBrains.UI.SrcView.Diagnostics.FocusMonitor
{
  public class FocusMonitorAction : IAction
  {
  }
}

namespace JetBrains.Application.Diagnostics
{
  public class ShowDebugFocusMonitorAction : IAction
  {
  }
}

namespace JetBrains.UI.Settings
{
  public class SettingsStoreViewAction : IAction
  {
  }
}

namespace JetBrains.Application.UI.Icons.ThemedIconsToolWindow
{
  public class ShowThemedIconsViewerToolWindowAction : IAction
  {
  }
}

namespace JetBrains.UI.SrcView.ControlShowcase
{
  public class ShowControlShowcaseToolWindowAction : IAction
  {
  }
}

namespace JetBrains.UI.Theming
{
  public class ShowAccentColorsAction : IAction
  {
  }
}

namespace JetBrains.UI.SrcView.Internal.Statistics
{
  public class ShowStatistics : IAction
  {
  }
}
