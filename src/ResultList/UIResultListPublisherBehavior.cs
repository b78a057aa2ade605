using System;
using System.Windows;
using JetBrains.Annotations;
using JetBrains.Application.Interop.NativeHook;
using JetBrains.Application.UI.Components;
using JetBrains.DataFlow;
using JetBrains.IDE.ResultList;
using JetBrains.Interop.WinApi;
using JetBrains.UI.SrcView.Behavior;
using JetBrains.Util;
using JetBrains.Util.Logging;

namespace JetBrains.Platform.UIInteractive.Ide.ResultList;

/// <summary>A foundation for attaching result list publishers to standard UI components.</summary>
public class UIResultListPublisherBehavior
{
  /// <summary>
  /// The attached property runs Run for each element it is set on, scoped to the lifetime of that
  /// attachment.
  /// </summary>
  public static readonly DependencyProperty ResultListProperty = AvalonBehaviorHelpers.RegisterBehavior<UIResultListPublisherAutomation, UIResultListPublisherBehavior>("ResultList", Run);

  /// <summary>Hooks the given view event handlers in WinForms contol for a given automation.</summary>
  /// <param name="lifetime">The lifetime of hooking.</param>
  /// <param name="automation">The automation to attach to.</param>
  /// <param name="view">Target WinForms control.</param>
  /// <param name="hookman">Hook manager used to get notified of focus window messages.</param>
  /// <param name="environment">Target environment (tracks if the application is active).</param>
  public static void BindToWinForms([NotNull] Lifetime lifetime, [NotNull] UIResultListPublisherAutomation automation, [NotNull] System.Windows.Forms.Control view, [NotNull] IWindowsHookManager hookman, [NotNull] IUIApplication environment)
  {
    if (lifetime == null)
      throw new ArgumentNullException("lifetime");
    if (automation == null)
      throw new ArgumentNullException("automation");
    if (view == null)
      throw new ArgumentNullException("view");
    if (hookman == null)
      throw new ArgumentNullException("hookman");
    if (environment == null)
      throw new ArgumentNullException("environment");

    // Each view gets its own logger name, so traces from several result lists can be told apart.
    var logger = GetLogger(view);
    logger.LogBracket(lifetime, LoggingLevel.VERBOSE, "Attached to WinForms control for automation {0}.", automation);

    // Every source sets the flag from ContainsFocus rather than from the event kind, so a
    // misleading or out-of-order event cannot leave a wrong value behind.
    var focus = new EventHandler((sender, args) =>
    {
      logger.Trace("Got Enter/Leave/GotFocus/LostFocus/WM event, ContainsFocus state is {0}.", view.ContainsFocus);
      automation.IsKeyboardFocusWithin.Value = view.ContainsFocus;
    });

    // Note that Enter/Leave pair is not very reliable and may lie from time to time. 
    lifetime.AddBracket(() => view.Leave += focus, () => view.Leave -= focus);
    lifetime.AddBracket(() => view.Enter += focus, () => view.Enter -= focus);

    // Note that GotFocus/LostFocus pair, while more reliable, does not work when the focus is grabbed by something 
    // else. E. g. clicking on Goto by Symbol results in something like: MainWindow has focus - WindowsForms10 gets 
    // focus - LostFocus is fired - MainWindow gets focus again. Note that there is nothing between, not even popup
    // close or, oh my, even Enter/Leave events.
    lifetime.AddBracket(() => view.GotFocus += focus, () => view.GotFocus -= focus);
    lifetime.AddBracket(() => view.LostFocus += focus, () => view.LostFocus -= focus);

    // Don't forget about WM_ messages. When window doesn't have a native window handle (this case) somtimes this
    // is the only way to find out that focus has been changed.
    automation.IsKeyboardFocusWithin.WhenTrue(lifetime, lifeHaveFocus =>
    {
      // Hooks are held only while focus is within, so the global message hooks cost nothing while
      // the list is unfocused and are released once focus leaves.
      hookman.Windows.All.Messages[WindowsMessages.WM_SETFOCUS].Advise(
        lifeHaveFocus, true, args => focus(null, args));
      hookman.Windows.All.Messages[WindowsMessages.WM_KILLFOCUS].Advise(lifeHaveFocus, true, 
        args => focus(null, args));
      // Switching away from the application re-reads ContainsFocus, since no focus event may
      // arrive in that case.
      environment.IsApplicationActive.Change.Advise(lifeHaveFocus, () => focus(null, null));
    });

    // Only Return counts as execution; other keys pass through untouched.
    var FOnKey = new System.Windows.Forms.KeyEventHandler((sender, args) =>
    {
      if (args.KeyCode == System.Windows.Forms.Keys.Return)
      {
        logger.Trace("Got KeyDown event for key {0}, treating as item execution.", args.KeyData);
        automation.ItemExecuted.Fire();
      }
    });

    lifetime.AddBracket(
      () => view.KeyDown += FOnKey,
      () => view.KeyDown -= FOnKey
      );
  }

  /// <summary> Gets presenter from <see cref="DependencyProperty"/>. </summary>
  /// <param name="element"> Element, should have attached getter. </param>
  /// <returns> Value of <see cref="DependencyProperty"/>. </returns>
  public static UIResultListPublisherAutomation GetResultList(System.Windows.FrameworkElement element)
  {
    // The cast throws if the property holds something other than an automation; null comes back as
    // null.
    return (UIResultListPublisherAutomation) element.GetValue(ResultListProperty);
  }

  /// <summary> Sets presenter to <see cref="DependencyProperty"/>. </summary>
  /// <param name="element"> Element, should have attached setter. </param>
  /// <param name="value"> New value of <see cref="DependencyProperty"/>. </param>
  public static void SetResultList(System.Windows.FrameworkElement element, UIResultListPublisherAutomation value)
  {
    element.SetValue(ResultListProperty, value);
  }

  [NotNull]
  private static ILogger GetLogger([NotNull] object view)
  {
    if (view == null)
      throw new ArgumentNullException("view");
    // Same naming scheme as for WinForms views: the type name, a plus sign, then a per-object
    // random name.
    return Logger.GetLogger(typeof (UIResultListPublisherBehavior).FullName + "+" + StringUtil.GenerateRandomNameForObject(view));
  }

  private static void Run(Lifetime lifetime, UIResultListPublisherAutomation automation, System.Windows.FrameworkElement element)
  {
    var logger = GetLogger(element);
    logger.LogBracket(lifetime, LoggingLevel.VERBOSE, "Attached to Avalon element for automation {0}.", automation);

    var FOnFocus = new System.Windows.DependencyPropertyChangedEventHandler((sender, args) => 
    {
      logger.Trace("IsKeyboardFocusWithinChanged: old value {0}, new value {1}, property getter {2}.", args.OldValue, args.NewValue, element.IsKeyboardFocusWithin);
      automation.IsKeyboardFocusWithin.Value = element.IsKeyboardFocusWithin;
    });
    lifetime.AddBracket(() => element.IsKeyboardFocusWithinChanged += FOnFocus, () => element.IsKeyboardFocusWithinChanged -= FOnFocus);
    // Syncs the flag once on attach, since the element may already hold focus and then no change
    // event would fire.
    FOnFocus(null, new System.Windows.DependencyPropertyChangedEventArgs());

    var FOnKey = new System.Windows.Input.KeyEventHandler((sender, args) =>
    {
      if (args.Key == System.Windows.Input.Key.Return)
      {
        logger.Trace("KeyDown for {0}, treating as item execution.", args.Key);
        automation.ItemExecuted.Fire();
      }
    });

    lifetime.AddBracket(
      () => element.KeyDown += FOnKey,
      () => element.KeyDown -= FOnKey
      );
  }
}
