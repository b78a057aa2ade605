using System.Collections.Generic;
using JetBrains.Application.DataContext;
using JetBrains.Application.StdApplicationUI;
using JetBrains.Application.UI.Components.UIApplication;
using JetBrains.Application.UI.Controls.GotoByName;
using JetBrains.IDE.AddReference;
using JetBrains.ProjectModel;
using JetBrains.ProjectModel.DataContext;
using JetBrains.UI.Controls.GotoByName;

namespace Example
{
  public static class ProjectHost
  {
    /// <summary>
    /// The data context that the IDE gives the Add Reference action: the solution (when withSolution),
    /// the project (when not null), the search text, and the application, the menu component and
    /// (when withCollector) the item collector as components.
    /// </summary>
    public static IDataContext AddReferenceContext(Solution solution, bool withSolution, Project project, bool withCollector, string searchText, GotoByNameMenuComponent menuComponent)
    {
      var rules = new List<IDataRule>();
      if (withSolution)
        rules.AddRule("Example", ProjectModelDataConstants.SOLUTION, solution);
      if (project != null)
        rules.AddRule("Example", ProjectModelDataConstants.PROJECT, project);
      rules.AddRule("Example", GotoByNameDataConstants.CurrentSearchText, searchText);
      var components = new List<object> {new UIApplication(solution.Locks, new MainWindow()), menuComponent};
      if (withCollector)
        components.Add(new AddReferenceItemCollector());
      return new SimpleDataContext(rules, components.ToArray());
    }
  }
}
