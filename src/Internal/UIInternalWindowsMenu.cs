/*
 * Declares an action group that is inserted last into the internal windows menu. Its constructor
 * takes eight internal diagnostic and viewer actions as parameters and stores none of them.
 * Everything the group contributes comes from its attributes, its interfaces and this parameter
 * list.
 */
using JetBrains.Application.Diagnostics;
using JetBrains.Application.UI.ActionSystem.ActionsRevised.Menu;
using JetBrains.Application.BuildScript.Application.Zones;
using JetBrains.IDE.Internal;
using JetBrains.Platform.UIInteractive.Text.TextControl.Diagnostics.TextControlDebugMonitor;
using JetBrains.Application.UI.Icons.ThemedIconsToolWindow;
using JetBrains.UI.SrcView.ControlShowcase;
using JetBrains.UI.SrcView.Diagnostics.FocusMonitor;
using JetBrains.UI.SrcView.Internal.Statistics;
using JetBrains.UI.Theming;
using JetBrains.UI.Settings;

namespace JetBrains.Platform.UIInteractive.Ide.Internal;

[ActionGroup]
[ZoneMarker]
public class UIInternalWindowsMenu : IAction, IInsertLast<InternalWindowsMenu>
{
  /// <summary>
  /// The container must resolve every parameter to construct the group. None is referenced after
  /// construction.
  /// </summary>
  public UIInternalWindowsMenu(
    TextControlDebugMonitor_ShowAction textControlDebugMonitorShowAction,
    FocusMonitorAction focusMonitorAction,
    ShowDebugFocusMonitorAction showDebugFocusMonitorAction,
    SettingsStoreViewAction settingsStoreViewAction,
    ShowThemedIconsViewerToolWindowAction showThemedIconsToolWindowAction,
    ShowControlShowcaseToolWindowAction controlShowcaseToolWindowAction,
    ShowAccentColorsAction showAccentColorsAction,
    ShowStatistics showStatistics)
  {
  }
}
