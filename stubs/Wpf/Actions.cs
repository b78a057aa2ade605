// Stand-in for the host platform, used only by the WPF views (built, not run: WPF does not run on
// Mono here): the action manager, action bars and the availability of actions. These are
// contracts only; the views are handed their implementations.
using System;
using System.Collections.Generic;
using System.Windows;
using JetBrains.Application.DataContext;
using JetBrains.Application.Threading;
using JetBrains.Application.UI.Actions;
using JetBrains.Application.UI.Actions.ActionManager;
using JetBrains.Application.UI.ActionSystem.ActionBar;
using JetBrains.DataFlow;

namespace JetBrains.Application.UI.Actions
{
  /// <summary>Tells which actions are available in the current context.</summary>
  public interface IActionsAvailabilityService
  {
  }
}

namespace JetBrains.Application.UI.Actions.ActionManager
{
  /// <summary>The definition of an action or action group, known by its id.</summary>
  public interface IActionDefWithId
  {
  }

  public interface IActionDefs
  {
    IActionDefWithId GetActionDefById(string actionId);
  }

  public interface IActionManager
  {
    IActionDefs Defs { get; }
  }
}

namespace JetBrains.Application.UI.ActionSystem.ActionBar
{
  /// <summary>A bar of buttons for the actions of a group.</summary>
  public interface IActionBar
  {
    void UpdateAsync(IActionsAvailabilityService availabilityService);
  }
}

namespace JetBrains.UI.ActionSystem.ActionBar
{
  public interface IActionBarManager
  {
    IActionManager ActionManager { get; }
    IActionBar CreateActionBar(Lifetime lifetime, IActionDefWithId actionGroup, bool horizontal, Func<IEnumerable<IDataRule>> getDataRules);
    void AttachPopupMenuToAvalonElement(Lifetime lifetime, UIElement element, string actionGroupId, IThreading threading);
  }
}
