/*
 * Declares an application-wide settings key holding two boolean entries, an auto-hide flag for the
 * search box and a flag recording that a one-time notice was shown, both defaulting to false. The
 * helper binds the live auto-hide entry two-way to a WPF dependency property for the given
 * lifetime. If the notice flag is still false, it also watches auto-hide and, the first time it
 * turns on, stores the flag and shows an explanatory message box.
 */
using System;
using JetBrains.ActionManagement;
using JetBrains.Application;
using JetBrains.Application.Settings;
using JetBrains.Application.Settings.WellKnownRootKeys;
using JetBrains.Application.Threading;
using JetBrains.Application.UI.Components;
using JetBrains.DataFlow;
using JetBrains.DataFlow.Interop;
using JetBrains.UI.StdApplicationUI;
using JetBrains.UI.StdApplicationUI.SearchControl;
using JetBrains.UI.Styling;
using JetBrains.UI.Styling.Keys;
using JetBrains.UI.Styling.Skinning;
using JetBrains.Util;

namespace JetBrains.Settings.IDE.TreeGridBrowser
{
  [SettingsKey(typeof (EnvironmentSettings), "Search box auto-hiding settings")]
  public class TreeGridPresentableViewSearchBoxSettings
  {
    [SettingsEntry(false, "Auto-hide search box")] public readonly bool AutoHide;
    [SettingsEntry(false, "First time use notice was shown to user")] public readonly bool WasNoticeShown;
  }

  internal class TreeGridPresentableViewSearchBoxSettingsHelper
  {
    public static void BindAutoHide(
      Lifetime lifetime,
      IUIApplication application,
      System.Windows.DependencyObject dependencyObject,
      System.Windows.DependencyProperty dependencyProperty)
    {
      // Any exception raised while binding or subscribing is caught and discarded, so the caller
      // never sees a failure from this method.
      try
      {
        ISettingsStore settings = application.Settings;
        // The live store bound for the lifetime yields properties that follow setting changes and
        // write back to the store.
        IContextBoundSettingsStoreLive boundSettingsStoreLive = settings.BindToContextLive(lifetime, ContextRange.ApplicationWide);
        IProperty<bool> propertyAutoHide = boundSettingsStoreLive.GetValueProperty<TreeGridPresentableViewSearchBoxSettings, bool>(lifetime, x => x.AutoHide);
        IProperty<bool> entryWasNoticeShownProperty = boundSettingsStoreLive.GetValueProperty<TreeGridPresentableViewSearchBoxSettings, bool>(lifetime, x => x.WasNoticeShown);
        // Two-way binding: toggling the UI property saves the setting, and a changed setting
        // updates the UI.
        PropertyBinding.CreateBidirectional<bool>(lifetime, propertyAutoHide, dependencyObject, dependencyProperty);
        // Once the notice has been shown, no subscription is made, so later toggles never show the
        // message.
        if (entryWasNoticeShownProperty.Value)
          return;
        // The handler runs only for changes that carry a new value, and the notice work is passed
        // to ExecuteOrQueue rather than run inline.
        propertyAutoHide.Change.Advise_HasNew(lifetime, e => application.Threading.ExecuteOrQueue("TypeToSearchNotice", () =>
        {
          // Re-checked inside the queued action because the flag may have been set between the
          // change and the run; switching auto-hide off shows nothing.
          if (!e.New || entryWasNoticeShownProperty.Value)
            return;
          // The flag is stored before the message box, so the notice is recorded as shown even
          // while the box is still open.
          entryWasNoticeShownProperty.SetValue(true);
          MessageBox.ShowInfo("To search next time, start typing when the focus is in the window", "Search box is hidden", application.MainWindow.TryGetActiveWindowHandle());
        }));
      }
      catch (Exception)
      {
      }
    }
  }
}
