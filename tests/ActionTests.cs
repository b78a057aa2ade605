/*
 * Tests three features with xUnit: the add-reference action, the hand cursor over a text control's
 * hyperlinks, and how result lists become the current one. The add-reference tests share one
 * solution and one menu component through CreateContext, so a test can read back the menu that the
 * action opened. The cursor tests read the current cursor through the Cursor helper and drive it
 * by moving the mouse in the text control's window and by ending a lifetime. The result-list test
 * ties two publisher automations to one manager and watches which handler the manager holds.
 */
using System;
using System.Drawing;
using Example;
using JetBrains.Application.DataContext;
using JetBrains.Application.ResultList;
using JetBrains.Application.Threading;
using JetBrains.Application.UI.Actions;
using JetBrains.DataFlow;
using JetBrains.DocumentManagers.Transactions;
using JetBrains.IDE.ResultList;
using JetBrains.Interop.WinApi;
using JetBrains.Platform.UIInteractive.Ide.AddReference.Action;
using JetBrains.Platform.UIInteractive.Ide.Hyperlink;
using JetBrains.Platform.UIInteractive.Ide.ResultList;
using JetBrains.ProjectModel;
using JetBrains.TextControl;
using JetBrains.UI.Controls.GotoByName;
using Xunit;

namespace UIInteractive.Ide.Tests
{
  /// <summary>The add-reference action, the hyperlink cursor and result-list publishing.</summary>
  public class ActionTests
  {
    /// <summary>
    /// xUnit makes a new instance of the class for each test, so every test starts with an empty
    /// solution and a menu component with no open menu.
    /// </summary>
    private readonly Solution mySolution = new Solution("Example", new ShellLocks(), new ProjectModelEditor());
    private readonly GotoByNameMenuComponent myMenuComponent = new GotoByNameMenuComponent();

    /// <summary>
    /// The flags decide whether the context carries the solution and the collector, and a null
    /// project leaves the context without one; searchText is handed on to the popup.
    /// </summary>
    private IDataContext CreateContext(bool withSolution, Project project, bool withCollector, string searchText = null) =>
      ProjectHost.AddReferenceContext(mySolution, withSolution, project, withCollector, searchText, myMenuComponent);

    [Fact]
    public void AddReferenceIsOfferedOnlyWithASolutionAndAProject()
    {
      var app = mySolution.AddProject("App");
      var action = new AddReferenceAction();
      // Only the first context has the solution, the project and the collector together, and only
      // it makes Update return true.
      Assert.True(action.Update(CreateContext(true, app, true), new ActionPresentation(), () => false));
      Assert.False(action.Update(CreateContext(false, app, true), new ActionPresentation(), () => false));
      Assert.False(action.Update(CreateContext(true, null, true), new ActionPresentation(), () => false));
    }

    [Fact]
    public void AddReferenceOpensThePopupWithTheAvailableReferences()
    {
      var app = mySolution.AddProject("App");
      mySolution.AddProject("Lib");
      mySolution.AddProject("Tests");

      new AddReferenceAction().Execute(CreateContext(true, app, true, "Li"), () => { });

      var menu = myMenuComponent.OpenMenu;
      Assert.NotNull(menu);
      Assert.Equal("Add Reference to App", menu.Model.CaptionText.Value);
      // Of the three projects, App is the one that gets the reference and is left out of the list.
      // The search text "Li" becomes only the menu's initial text: Tests still appears, so the
      // items are not filtered by it.
      Assert.Equal(new[] {"Lib", "Tests"}, menu.Model.Items);
      Assert.Equal("Li", menu.InitialText);
    }

    [Fact]
    public void AddReferenceDoesNothingWithoutTheCollectorOrTheProject()
    {
      var app = mySolution.AddProject("App");
      // The first call has no collector and the second has no project; after both, no menu is
      // open.
      new AddReferenceAction().Execute(CreateContext(true, app, false), () => { });
      new AddReferenceAction().Execute(CreateContext(true, null, true), () => { });
      Assert.Null(myMenuComponent.OpenMenu);
    }

    /// <summary>
    /// A zero handle reads as null, meaning no cursor. Any other handle is read as a StockCursors
    /// value, which holds because these tests set cursors from those values, as with IBeam below.
    /// </summary>
    private static StockCursors? Cursor() => User32Dll.CurrentCursor == IntPtr.Zero ? null : (StockCursors) User32Dll.CurrentCursor.ToInt32();

    [Fact]
    public void HyperlinkCursorIsAHandWhileTheLifetimeLasts()
    {
      var textControl = new SimpleTextControl();
      var lifetime = Lifetimes.Define();
      // The mouse is moved into the window before the cursor is hooked up, so it is already over
      // the text control when SetHyperlinkCursor runs.
      textControl.Window.MoveMouse(new Point(1, 1));
      User32Dll.SetCursor(IntPtr.Zero);

      new TextControlClickNavigation().SetHyperlinkCursor(lifetime.Lifetime, textControl);
      Assert.Equal(StockCursors.Hand, Cursor());

      // IBeam is set by hand, then the mouse moves; the hand coming back shows that the cursor is
      // set again on mouse moves while the lifetime lasts.
      User32Dll.SetCursor(new IntPtr((int) StockCursors.IBeam));
      textControl.Window.MoveMouse(new Point(2, 1));
      Assert.Equal(StockCursors.Hand, Cursor());

      lifetime.Terminate();
      // After the lifetime ends, the IBeam set by hand stays, and later mouse moves no longer
      // bring back the hand.
      Assert.Equal(StockCursors.IBeam, Cursor());
      textControl.Window.MoveMouse(new Point(3, 1));
      Assert.Equal(StockCursors.IBeam, Cursor());
    }

    [Fact]
    public void HyperlinkCursorIsLeftAloneWhileTheMouseIsOutsideTheTextControl()
    {
      var textControl = new SimpleTextControl();
      var lifetime = Lifetimes.Define();
      // The mouse is never moved into the window here, so the cursor stays at the zero handle and
      // reads as null.
      User32Dll.SetCursor(IntPtr.Zero);
      new TextControlClickNavigation().SetHyperlinkCursor(lifetime.Lifetime, textControl);
      lifetime.Terminate();
      Assert.Null(Cursor());
    }

    [Fact]
    public void HyperlinkCursorNeedsALifetimeAndATextControl()
    {
      Assert.Throws<ArgumentNullException>("lifetime", () => new TextControlClickNavigation().SetHyperlinkCursor(null, new SimpleTextControl()));
      Assert.Throws<ArgumentNullException>("textControl", () => new TextControlClickNavigation().SetHyperlinkCursor(Lifetimes.Define().Lifetime, null));
    }

    /// <summary>
    /// Both handlers give null actions; the test only checks which instance is current, through
    /// Assert.Same.
    /// </summary>
    private class Results : IResultListHandler
    {
      public Action GoToNextLocation(Lifetime lifetimeExec, IDataContext context, ActionPresentation presentation) => null;
      public Action GoToPrevLocation(Lifetime lifetimeExec, IDataContext context, ActionPresentation presentation) => null;
    }

    [Fact]
    public void FocusOrAnExecutedItemMakesTheListTheCurrentResultList()
    {
      var lifetime = Lifetimes.Define();
      var manager = new ResultListManager();
      var first = new Results();
      var second = new Results();
      var firstAutomation = new UIResultListPublisherAutomation(lifetime.Lifetime, manager, first);
      var secondAutomation = new UIResultListPublisherAutomation(lifetime.Lifetime, manager, second);

      firstAutomation.IsKeyboardFocusWithin.Value = true;
      Assert.Same(first, manager.CurrentResultList.Value);
      secondAutomation.ItemExecuted.Fire();
      Assert.Same(second, manager.CurrentResultList.Value);
      // First still has focus from the earlier step, so focus is taken away and given back to make
      // it come in anew; afterwards first is current again.
      firstAutomation.IsKeyboardFocusWithin.Value = false;
      firstAutomation.IsKeyboardFocusWithin.Value = true;
      Assert.Same(first, manager.CurrentResultList.Value);

      lifetime.Terminate();
      // Once the lifetime ends, ItemExecuted on second no longer changes the current list, which
      // stays first.
      secondAutomation.ItemExecuted.Fire();
      Assert.Same(first, manager.CurrentResultList.Value);
    }
  }
}
