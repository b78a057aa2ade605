// Stand-in for the host platform: tree models and the bindable collections they expose.
// A tree model holds real nodes; each node knows its model, its container and its children.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using JetBrains.Application.Progress;
using JetBrains.Application.UI.BindableLinq.Collections;
using JetBrains.Application.UI.BindableLinq.Interfaces;
using JetBrains.DataFlow;

namespace JetBrains.Application.UI.BindableLinq.Interfaces
{
  public interface IBindableView : IList
  {
    object Lock { get; }
  }

  public interface IBindableView<T> : IList<T>, IBindableView, INotifyCollectionChanged, IDisposable
  {
    new int Count { get; }
    new T this[int index] { get; }
    bool IsEvaluated { get; }
  }

  public interface IBindableCollection<T> : IBindableView<T>
  {
  }
}

namespace JetBrains.Application.UI.BindableLinq.Collections
{
  public class BindableCollection<T> : ObservableCollection<T>, IBindableCollection<T>
  {
    public object Lock { get; } = new object();
    public bool IsEvaluated => true;

    public void Dispose()
    {
    }
  }

  public static class EmptyBindableCollection<T>
  {
    public static readonly IBindableCollection<T> Instance = new BindableCollection<T>();
  }
}

namespace JetBrains.Application.UI.TreeModels
{
  /// <summary>Marks the data value of a temporary placeholder node.</summary>
  public interface ITempNodeValue
  {
  }

  /// <summary>The data value of a section header row.</summary>
  public class TreeSection
  {
  }

  /// <summary>A model whose nodes are computed on request; the continuation runs once they are.</summary>
  public interface IEvaluatedOnDemandTreeModel
  {
    void BeginEvaluate(IProgressIndicator progress, bool evaluateAll, Action afterEvaluate);
  }

  public class TreeModel
  {
    private readonly BindableCollection<TreeModelNode> myRoots = new BindableCollection<TreeModelNode>();

    public event EventHandler Updating;
    public event EventHandler Updated;

    public IBindableView<TreeModelNode> Roots => myRoots;
    public IBindableCollection<TreeModelNode> RootsUnsorted => myRoots;
    public IEqualityComparer<object> EqualityComparer { get; } = EqualityComparer<object>.Default;

    public TreeModelNode GetNodeContainer(TreeModelNode node) => node.Parent;

    /// <summary>Every node whose data value equals the given one, in display order.</summary>
    public List<TreeModelNode> GetNodes(object dataValue) =>
      Descendants(myRoots).Where(node => EqualityComparer.Equals(node.DataValue, dataValue)).ToList();

    /// <summary>Adds a node with the given data value under the parent, or as a root when the parent is null.</summary>
    public TreeModelNode AddNode(TreeModelNode parent, object dataValue)
    {
      var node = new TreeModelNode(this, parent, dataValue);
      (parent == null ? myRoots : parent.ChildrenCollection).Add(node);
      return node;
    }

    /// <summary>Makes a change to the model between the Updating and Updated events.</summary>
    public void Update(Action change)
    {
      Updating?.Invoke(this, EventArgs.Empty);
      change();
      Updated?.Invoke(this, EventArgs.Empty);
    }

    private static IEnumerable<TreeModelNode> Descendants(IEnumerable<TreeModelNode> nodes) =>
      nodes.SelectMany(node => new[] {node}.Concat(Descendants(node.Children)));
  }

  public class TreeModelNode
  {
    internal readonly BindableCollection<TreeModelNode> ChildrenCollection = new BindableCollection<TreeModelNode>();

    internal TreeModelNode(TreeModel model, TreeModelNode parent, object dataValue)
    {
      Model = model;
      Parent = parent;
      DataValue = dataValue;
    }

    public TreeModel Model { get; }
    public TreeModelNode Parent { get; }
    public object DataValue { get; }
    public IBindableView<TreeModelNode> Children => ChildrenCollection;
    public IBindableCollection<TreeModelNode> ChildrenUnsorted => ChildrenCollection;
    public bool HasChildren => ChildrenCollection.Count > 0;

    public override string ToString() => DataValue?.ToString() ?? "<null>";
  }
}

namespace JetBrains.Application.UI.TreeModels.New
{
  public class TreeModelUILock
  {
    public object ReadLock { get; } = new object();
  }

  public interface ITreeModel
  {
    Lifetime Lifetime { get; }
    TreeModelUILock UILock { get; }
    IBindableView<ITreeModelNode> Children { get; }
  }

  public interface ITreeModelNode
  {
    bool IsDisposed { get; }
    IBindableView<ITreeModelNode> Children { get; }
  }

  /// <summary>Marks a node whose children may not be evaluated yet.</summary>
  public interface ICompositeNode
  {
  }

  public class LiveTreeModel : JetBrains.Application.UI.TreeModels.TreeModel, ITreeModel
  {
    public LiveTreeModel(Lifetime lifetime)
    {
      Lifetime = lifetime;
    }

    public Lifetime Lifetime { get; }
    public TreeModelUILock UILock { get; } = new TreeModelUILock();
    public IBindableView<ITreeModelNode> Children { get; } = new BindableCollection<ITreeModelNode>();
  }
}
