// Stand-in for the host platform and the OS: the text control, the mouse cursor, window message
// hooks and result lists. Nothing is hooked into a real window: the stand-ins keep what the code
// sets, and the mouse and window messages reach subscribers when a run raises them.
using System;
using System.Collections.Generic;
using System.Drawing;
using JetBrains.Application.DataContext;
using JetBrains.Application.UI.Actions;
using JetBrains.DataFlow;
using JetBrains.IDE.ResultList;
using JetBrains.Interop.WinApi;
using JetBrains.Util;

namespace JetBrains.TextControl
{
  public interface ITextControlsZone : JetBrains.Application.BuildScript.Application.Zones.IZone
  {
  }

  public interface ITextControl
  {
    TextControlWindow Window { get; }
  }

  public class SimpleTextControl : ITextControl
  {
    public TextControlWindow Window { get; } = new TextControlWindow();
  }

  /// <summary>Knows where the mouse is over the control (null when it is outside) and raises MouseMove for moves over it.</summary>
  public class TextControlWindow
  {
    public Signal<TextControlMouseEventArgs> MouseMove { get; } = new Signal<TextControlMouseEventArgs>();
    public Point? MousePosition { get; private set; }

    public void MoveMouse(Point? position)
    {
      MousePosition = position;
      if (position != null)
        MouseMove.Fire(new TextControlMouseEventArgs());
    }
  }

  public class TextControlMouseEventArgs : EventArgs
  {
    public static TextControlMouseEventArgs FromCurrentPositionAndStateIfOverTextControl(ITextControl textControl) =>
      textControl.Window.MousePosition != null ? new TextControlMouseEventArgs() : null;
  }
}

namespace JetBrains.Interop.WinApi
{
  /// <summary>The system cursors, by their resource numbers.</summary>
  public enum StockCursors
  {
    IBeam = 32513,
    Hand = 32649
  }

  public enum WindowsMessages : uint
  {
    WM_SETFOCUS = 0x0007,
    WM_KILLFOCUS = 0x0008
  }

  /// <summary>The cursor functions; the cursor set last is kept instead of shown.</summary>
  public static unsafe class User32Dll
  {
    public static IntPtr CurrentCursor { get; private set; }

    /// <summary>A stock cursor is loaded as a handle equal to its resource number.</summary>
    public static IntPtr LoadCursorW(void* hInstance, char* lpCursorName) => new IntPtr(lpCursorName);

    public static IntPtr SetCursor(IntPtr cursor)
    {
      var previous = CurrentCursor;
      CurrentCursor = cursor;
      return previous;
    }
  }
}

namespace JetBrains.Application.Interop.NativeHook
{
  public class WindowsMessageEventArgs : EventArgs
  {
  }

  /// <summary>The hooks of all windows: every window is hooked alike, so All and Messages are this same object.</summary>
  public class WindowsHooks
  {
    private readonly Dictionary<WindowsMessages, Signal<WindowsMessageEventArgs>> mySignals = new Dictionary<WindowsMessages, Signal<WindowsMessageEventArgs>>();

    public WindowsHooks All => this;
    public WindowsHooks Messages => this;

    public Signal<WindowsMessageEventArgs> this[WindowsMessages message] => mySignals.GetOrCreateValue(message, () => new Signal<WindowsMessageEventArgs>());
  }

  public interface IWindowsHookManager
  {
    WindowsHooks Windows { get; }
  }

  public class WindowsHookManager : IWindowsHookManager
  {
    public WindowsHooks Windows { get; } = new WindowsHooks();
  }
}

namespace JetBrains.IDE.ResultList
{
  /// <summary>A result list that the next and previous location actions walk through.</summary>
  public interface IResultListHandler
  {
    Action GoToNextLocation(Lifetime lifetimeExec, IDataContext context, ActionPresentation presentation);
    Action GoToPrevLocation(Lifetime lifetimeExec, IDataContext context, ActionPresentation presentation);
  }
}

namespace JetBrains.Application.ResultList
{
  /// <summary>Keeps the result list that the next and previous location actions use.</summary>
  public class ResultListManager
  {
    public IProperty<IResultListHandler> CurrentResultList { get; } = new Property<IResultListHandler>("CurrentResultList");
  }
}
