// Stand-in for the host platform: the UI application, its main window, theming, help, window
// branding and the settings store. Nothing here opens a window or reads real settings files.
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Windows.Forms;
using JetBrains.Application.Icons;
using JetBrains.Application.Settings;
using JetBrains.Application.StdApplicationUI;
using JetBrains.Application.Threading;
using JetBrains.Application.UI.Components.Theming;
using JetBrains.Application.UI.Help;
using JetBrains.DataFlow;
using JetBrains.UI.Components;
using JetBrains.UI.Icons;

namespace JetBrains.Application
{
  /// <summary>Marks a component that the shell's container creates.</summary>
  [AttributeUsage(AttributeTargets.Class)]
  public sealed class ShellComponentAttribute : Attribute
  {
  }
}

namespace JetBrains.Application.StdApplicationUI
{
  public interface IMainWindow
  {
    IWin32Window ActiveWindow { get; }
  }

  /// <summary>Stands for the IDE's main window: keeps the window that is active, if any.</summary>
  public class MainWindow : IMainWindow
  {
    public IWin32Window ActiveWindow { get; set; }
  }
}

namespace JetBrains.UI.StdApplicationUI
{
  public static class IMainWindowEx
  {
    public static IWin32Window TryGetActiveWindow(this IMainWindow mainWindow) => mainWindow?.ActiveWindow;

    public static IntPtr TryGetActiveWindowHandle(this IMainWindow mainWindow) => mainWindow?.ActiveWindow?.Handle ?? IntPtr.Zero;
  }
}

namespace JetBrains.Application.UI.Help
{
  /// <summary>Opens no help viewer.</summary>
  public class HelpSystem
  {
    public void ShowHelp(string topic)
    {
    }
  }
}

namespace JetBrains.UI.Components
{
  public class WindowBranding
  {
    public void SetIconCaptionAndHelp(Form form, string caption, HelpSystem helpSystem, string helpTopic)
    {
      form.Text = caption;
      form.HelpRequested += (sender, args) => helpSystem.ShowHelp(helpTopic);
    }
  }
}

namespace JetBrains.Application.Icons
{
  public class ThemedIcon
  {
    /// <summary>No images are loaded by this stand-in.</summary>
    public System.Windows.Media.ImageSource CurrentImageSource => null;
  }

  public class ThemedIcons
  {
    public ThemedIcon this[IconId id] => new ThemedIcon();
  }

  public interface IThemedIconManager
  {
    ThemedIcons Icons { get; }
  }
}

namespace JetBrains.Application.UI.Components.Theming
{
  public partial interface ITheming : IThemedIconManager
  {
  }

  public partial class Theming : ITheming
  {
    public ThemedIcons Icons { get; } = new ThemedIcons();
  }
}

namespace JetBrains.Application.UI.Components
{
  public partial interface IUIApplication
  {
    ISettingsStore Settings { get; }
    IThreading Threading { get; }
    IShellLocks ShellLocks { get; }
    IMainWindow MainWindow { get; }
    ITheming Theming { get; }
    WindowBranding WindowBranding { get; }
    IProperty<bool> IsApplicationActive { get; }
  }
}

namespace JetBrains.Application.UI.Components.UIApplication
{
  public class UIApplication : IUIApplication
  {
    public UIApplication(IShellLocks locks, IMainWindow mainWindow)
    {
      ShellLocks = locks;
      MainWindow = mainWindow;
    }

    public ISettingsStore Settings { get; } = new SettingsStore();
    public IThreading Threading => ShellLocks;
    public IShellLocks ShellLocks { get; }
    public IMainWindow MainWindow { get; }
    public ITheming Theming { get; } = new JetBrains.Application.UI.Components.Theming.Theming();
    public WindowBranding WindowBranding { get; } = new WindowBranding();
    public IProperty<bool> IsApplicationActive { get; } = new Property<bool>("IsApplicationActive", true);
  }
}

namespace JetBrains.Application.Settings
{
  [AttributeUsage(AttributeTargets.Class)]
  public sealed class SettingsKeyAttribute : Attribute
  {
    public SettingsKeyAttribute(Type parent, string description)
    {
    }
  }

  [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
  public sealed class SettingsEntryAttribute : Attribute
  {
    public SettingsEntryAttribute(object defaultValue, string description)
    {
      DefaultValue = defaultValue;
    }

    public object DefaultValue { get; }
  }

  public enum ContextRange
  {
    ApplicationWide
  }

  public interface IContextBoundSettingsStoreLive
  {
    IProperty<TValue> GetValueProperty<TKey, TValue>(Lifetime lifetime, Expression<Func<TKey, TValue>> entry);
  }

  public interface ISettingsStore
  {
    IContextBoundSettingsStoreLive BindToContextLive(Lifetime lifetime, ContextRange range);
  }

  /// <summary>Keeps each entry in memory as a property, starting from the entry's default value.</summary>
  public class SettingsStore : ISettingsStore, IContextBoundSettingsStoreLive
  {
    private readonly Dictionary<string, object> myProperties = new Dictionary<string, object>();

    /// <summary>
    /// Ignores the lifetime and range and returns itself, so every binding shares one set of
    /// in-memory properties instead of reading stored settings.
    /// </summary>
    public IContextBoundSettingsStoreLive BindToContextLive(Lifetime lifetime, ContextRange range) => this;

    /// <summary>
    /// Keys each entry by the key type's full name plus the member name, so x =&gt; x.Bar on type
    /// Foo gives "Foo's full name.Bar". The first request creates the property from the
    /// SettingsEntry default, or default(TValue) without one. The lifetime is ignored, so the
    /// property lasts as long as the store.
    /// </summary>
    public IProperty<TValue> GetValueProperty<TKey, TValue>(Lifetime lifetime, Expression<Func<TKey, TValue>> entry)
    {
      var member = ((MemberExpression) entry.Body).Member;
      var key = typeof(TKey).FullName + "." + member.Name;
      if (!myProperties.TryGetValue(key, out var property))
      {
        var attribute = (SettingsEntryAttribute) Attribute.GetCustomAttribute(member, typeof(SettingsEntryAttribute));
        myProperties[key] = property = new Property<TValue>(key, attribute == null ? default : (TValue) attribute.DefaultValue);
      }
      return (IProperty<TValue>) property;
    }
  }
}

namespace JetBrains.Application.Settings.WellKnownRootKeys
{
  /// <summary>The root key of the environment-wide settings.</summary>
  public class EnvironmentSettings
  {
  }
}
