// Stand-in for the host platform: the solution and project model, the add-reference item
// collector and controller, and the go-to-by-name popup. The popup opens no window: it keeps what
// it was handed, so a run can read it back.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using JetBrains.Application.DataContext;
using JetBrains.Application.Threading;
using JetBrains.Application.UI.Controls.GotoByName;
using JetBrains.DataFlow;
using JetBrains.DocumentManagers.Transactions;
using JetBrains.ProjectModel;

namespace JetBrains.ProjectModel
{
  [AttributeUsage(AttributeTargets.Class)]
  public sealed class SolutionComponentAttribute : Attribute
  {
  }

  public interface IProjectModelZone : JetBrains.Application.BuildScript.Application.Zones.IZone
  {
  }

  public class Solution
  {
    private readonly object[] myComponents;

    /// <summary>
    /// The name argument is dropped in this stub, so a solution here carries no name, unlike the
    /// platform's solution, which exposes its name.
    /// </summary>
    public Solution(string name, IShellLocks locks, params object[] components)
    {
      Locks = locks;
      myComponents = components;
    }
    public IShellLocks Locks { get; }
    public List<Project> Projects { get; } = new List<Project>();

    public Project AddProject(string name)
    {
      var project = new Project(this, name);
      Projects.Add(project);
      return project;
    }

    public T GetComponent<T>() where T : class =>
      myComponents.OfType<T>().FirstOrDefault() ?? throw new InvalidOperationException("No solution component of type " + typeof(T).Name);
  }

  public class Project
  {
    internal Project(Solution solution, string name)
    {
      Solution = solution;
      Presentation = name;
    }

    public Solution Solution { get; }
    public string Presentation { get; }
  }
}

namespace JetBrains.ProjectModel.DataContext
{
  public static class ProjectModelDataConstants
  {
    public static readonly DataConstant<Solution> SOLUTION = new DataConstant<Solution>("SOLUTION");
    public static readonly DataConstant<Project> PROJECT = new DataConstant<Project>("PROJECT");
  }

  public class ProjectsDataContext
  {
    public ProjectsDataContext(Solution solution, Project project)
    {
      Solution = solution;
      Project = project;
    }

    public Solution Solution { get; }
    public Project Project { get; }
  }

  public static class ProjectsDataContextExtensions
  {
    public static ProjectsDataContext Projects(this IDataContext context) =>
      new ProjectsDataContext(context.GetData(ProjectModelDataConstants.SOLUTION), context.GetData(ProjectModelDataConstants.PROJECT));
  }
}

namespace JetBrains.DocumentManagers.Transactions
{
  public interface IProjectModelEditor
  {
  }

  /// <summary>Stands for the editor that applies project model changes; nothing here calls it.</summary>
  public class ProjectModelEditor : IProjectModelEditor
  {
  }
}

namespace JetBrains.IDE.AddReference
{
  public class AddReferenceItem
  {
    public AddReferenceItem(Project target)
    {
      Target = target;
    }

    public Project Target { get; }
  }

  /// <summary>Offers the other projects of the solution.</summary>
  public class AddReferenceItemCollector
  {
    public IList<AddReferenceItem> CollectAvailableItems(Project project) =>
      project.Solution.Projects.Where(p => p != project).Select(p => new AddReferenceItem(p)).ToList();
  }
}

namespace JetBrains.IDE.AddReference.Action
{
  /// <summary>Lists the items in the model.</summary>
  public class AddReferenceController
  {
    /// <summary>
    /// Only the names of the items' target projects reach the model in this stub; the lifetime,
    /// locks, editor and project arguments are ignored, unlike the platform's controller, which
    /// uses them to add the chosen reference.
    /// </summary>
    public AddReferenceController(Lifetime lifetime, GotoByNameModel model, IShellLocks locks, IList<JetBrains.IDE.AddReference.AddReferenceItem> items, IProjectModelEditor editor, Project project)
    {
      Model = model;
      foreach (var item in items)
        model.Items.Add(item.Target.Presentation);
    }

    public GotoByNameModel Model { get; }
  }
}

namespace JetBrains.Application.UI.Controls.GotoByName
{
  public class GotoByNameModel
  {
    public GotoByNameModel(Lifetime lifetime)
    {
    }

    public IProperty<string> CaptionText { get; } = new Property<string>("CaptionText");
    public IList<string> Items { get; } = new List<string>();
  }

  public static class GotoByNameDataConstants
  {
    public static readonly DataConstant<string> CurrentSearchText = new DataConstant<string>("CurrentSearchText");
  }
}

namespace JetBrains.UI.Controls.GotoByName
{
  public class GotoByNameMenuComponent
  {
    /// <summary>The menu shown last, while it is open.</summary>
    public GotoByNameMenu OpenMenu { get; internal set; }
  }

  public class GotoByNameMenu
  {
    private readonly LifetimeDefinition myLifetimeDefinition;

    public GotoByNameMenu(GotoByNameMenuComponent component, LifetimeDefinition lifetimeDefinition, GotoByNameModel model, IWin32Window owner, string initialText, Action onClosed)
    {
      myLifetimeDefinition = lifetimeDefinition;
      Model = model;
      InitialText = initialText;
      component.OpenMenu = this;
      lifetimeDefinition.Lifetime.AddAction(() =>
      {
        component.OpenMenu = null;
        onClosed?.Invoke();
      });
    }

    public GotoByNameModel Model { get; }
    public string InitialText { get; }

    public void Close() => myLifetimeDefinition.Terminate();
  }
}
