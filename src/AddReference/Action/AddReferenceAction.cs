/*
 * Offers an IDE action that lists items which could be added as references to the current project
 * and shows them in a goto-by-name popup. Update enables the action only when the context has both
 * a solution and a project. Execute checks these again, gathers candidates through
 * AddReferenceItemCollector, and builds a GotoByNameModel and an AddReferenceController on one
 * shared lifetime. It then opens a GotoByNameMenu over them.
 */
using JetBrains.Application.UI.ActionSystem.ActionsRevised.Menu;
using JetBrains.Application.DataContext;
using JetBrains.Application.UI.Actions;
using JetBrains.Application.UI.ActionsRevised.Menu;
using JetBrains.Application.UI.Components.UIApplication;
using JetBrains.Application.UI.Controls.GotoByName;
using JetBrains.DataFlow;
using JetBrains.IDE.AddReference;
using JetBrains.IDE.AddReference.Action;
using JetBrains.ProjectModel;
using JetBrains.ProjectModel.DataContext;
using JetBrains.UI.Controls.GotoByName;
using JetBrains.UI.StdApplicationUI;

namespace JetBrains.Platform.UIInteractive.Ide.AddReference.Action;

[Action("Add Reference", IdeaShortcuts = new[] { "Control+Alt+Shift+Insert" })]
public class AddReferenceAction : IExecutableAction
{
    // Returns true only when the context holds both a solution and a project. nextUpdate is never
    // called.
    public bool Update(IDataContext context, ActionPresentation presentation, DelegateUpdate nextUpdate)
    {
        var solution = context.Projects().Solution;

        if (solution == null)
            return false;

        var project = context.Projects().Project;

        if (project == null)
            return false;

        return true;
    }

    public void Execute(IDataContext context, DelegateExecute nextExecute)
    {
        // The context may have changed since Update, so each lookup is checked again and a null
        // quietly ends the action.
        var collector = context.TryGetComponent<AddReferenceItemCollector>();
        if (collector == null)
            return;

        var project = context.Projects().Project;
        if (project == null)
            return;

        var solution = context.Projects().Solution;
        if (solution == null)
            return;

        var application = context.GetComponent<UIApplication>();

        // manually collect potentially available items
        var menuItems = collector.CollectAvailableItems(project);

        // The model and the controller share this lifetime, and the menu is given the definition
        // itself.
        var lifetimeWithController = Lifetimes.Define();
        var model = new GotoByNameModel(lifetimeWithController.Lifetime);
        model.CaptionText.Value = "Add Reference to " + project.Presentation;

        var controller = new AddReferenceController(lifetimeWithController.Lifetime, model, solution.Locks, menuItems, solution.GetComponent<DocumentManagers.Transactions.IProjectModelEditor>(), project);

        var gotoByNameMenuComponent = context.GetComponent<GotoByNameMenuComponent>();
        // The popup starts with the context's current search text, if any, and uses the active
        // main window as its owner.
        new GotoByNameMenu(gotoByNameMenuComponent, lifetimeWithController, controller.Model, application.MainWindow.TryGetActiveWindow(), context.GetData(GotoByNameDataConstants.CurrentSearchText), null);
    }
}
