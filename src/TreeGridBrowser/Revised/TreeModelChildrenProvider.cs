/*
 * Supplies a tree grid with the children of tree model nodes: counts, index ranges, emptiness
 * checks, child indexes and change notifications. Queries resolve a node through
 * GetNodeChildrenOf, where null means the model root and a terminated model or disposed node
 * yields an empty collection. Change notifications come from a ChangeProvider cached per node,
 * which relays the node's Children events and rebinds when the node replaces that collection.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Threading;
using JetBrains.Application.UI.BindableLinq.Collections;
using JetBrains.Application.UI.BindableLinq.Interfaces;
using JetBrains.Application.UI.Controls.TreeGrid.Revised;
using JetBrains.Application.UI.TreeModels.New;
using JetBrains.Annotations;
using JetBrains.DataFlow;
using JetBrains.Util;
using JetBrains.Util.Concurrency;

namespace JetBrains.Platform.UIInteractive.Ide.TreeGridBrowser.Revised;

internal class TreeModelChildrenProvider : IChildrenProvider
{
  /// <summary>
  /// Relays CollectionChanged from the source's current Children view. When the source reports its
  /// Children property replaced, the old view is disposed and detached and the new one attached.
  /// Listeners then get a Reset, because the individual changes across the swap are not reported.
  /// </summary>
  private class ChangeProvider<T> : INotifyCollectionChanged
  {
    public event NotifyCollectionChangedEventHandler CollectionChanged;

    private void RaiseCollectionChanged(NotifyCollectionChangedEventArgs e)
    {
      NotifyCollectionChangedEventHandler collectionChanged = this.CollectionChanged;
      if (collectionChanged == null)
        return;
      collectionChanged(this, e);
    }

    public IBindableView<T> Children { get; private set; }

    public ChangeProvider(Lifetime lifetime, [NotNull] Dispatcher dispatcher, INotifyPropertyChanged source, [NotNull] Func<IBindableView<T>> getSourceCollection)
    {
      if (dispatcher == null)
        throw new ArgumentNullException("dispatcher");
      if (getSourceCollection == null)
        throw new ArgumentNullException("getSourceCollection");
      // This must match the property name the source raises when it replaces its children
      // collection; any other property name leaves the current view in place.
      const string sourceCollectionPropertyName = "Children";
      Children = getSourceCollection();
      Children.CollectionChanged += OnSourceCollectionChanged;
      if (source != null)
      {
        PropertyChangedEventHandler handler = delegate(object sender, PropertyChangedEventArgs args)
        {
          if (args.PropertyName == sourceCollectionPropertyName)
          {
            Children.Dispose();
            Children.CollectionChanged -= OnSourceCollectionChanged;
            Children = getSourceCollection();
            Children.CollectionChanged += OnSourceCollectionChanged;
            RaiseCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
          }
        };
        lifetime.AddBracket(() => source.PropertyChanged += handler, () => source.PropertyChanged -= handler);
      }
    }
    
    private void OnSourceCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
    {
      RaiseCollectionChanged(e);
    }
  }

  public ITreeModel Model { get; private set; }

  /// <summary>
  /// Stands in for the root, because the weak table does not accept a null key.
  /// </summary>
  private readonly object myRootMarker;
  /// <summary>
  /// Nodes are held weakly as keys, so a cached provider lives only as long as its node is
  /// reachable, and repeated requests for the same node return the same provider.
  /// </summary>
  private readonly ConditionalWeakTable<object, ChangeProvider<ITreeModelNode>> myMap;
  private readonly ConditionalWeakTable<object, ChangeProvider<ITreeModelNode>>.CreateValueCallback myValueFactory;

  public TreeModelChildrenProvider([NotNull] ITreeModel model)
  {
    Model = model;
    myRootMarker = new object();
    myMap = new ConditionalWeakTable<object, ChangeProvider<ITreeModelNode>>();
    myValueFactory = delegate(object key)
    {
      // For the root, the model itself is the property-change source and Model.Children is the
      // collection. Any other key must be an ITreeModelNode, or the collection getter throws when
      // it is invoked.
      bool isRoot = key == myRootMarker;

      // ReSharper disable once PossibleMultipleEnumeration
      return new ChangeProvider<ITreeModelNode>(model.Lifetime, Dispatcher.CurrentDispatcher, (isRoot ? Model : key) as INotifyPropertyChanged, () => (isRoot ? Model.Children : ((ITreeModelNode)key).Children));
    };
  }

  private IBindableView<ITreeModelNode> GetNodeChildrenOf([CanBeNull] object node)
  {
    // This check comes before the null test, so even the root yields an empty collection once the
    // model's lifetime has ended.
    if (Model.Lifetime.IsTerminated)
    {
      LogAccessDisposedItem();
      return EmptyBindableCollection<ITreeModelNode>.Instance;
    }
    if (node == null)
      return Model.Children;
    ITreeModelNode itemNode = node as ITreeModelNode;
    if (itemNode == null)
      throw new NotSupportedException("Node of type '{0}' is not supported.".FormatEx(node.GetType()));
    if (itemNode.IsDisposed)
    {
      LogAccessDisposedItem();
      return EmptyBindableCollection<ITreeModelNode>.Instance;
    }
    // ReSharper disable once PossibleMultipleEnumeration
    return itemNode.Children;
  }

  private void LogAccessDisposedItem()
  {
    JetBrains.Util.Logging.Logger.LogMessage(LoggingLevel.WARN, "Execution GetNodeChildrenOf for a disposed item");
  }

  private ChangeProvider<ITreeModelNode> GetChangeProviderFor([CanBeNull] object node)
  {
    return myMap.GetValue(node ?? myRootMarker, myValueFactory);
  }

  /// <summary>
  /// Gets number of children for node.
  /// </summary>
  /// <param name="node">[Not null] 'This' node.</param>
  /// <returns>Children count.</returns>
  public int FetchCount(object node)
  {
    IBindableView<ITreeModelNode> items = GetNodeChildrenOf(node);
    return items.Count;
  }

  /// <summary>
  /// Gets children of node.
  /// </summary>
  /// <param name="node">[Not null] 'This' node.</param>
  /// <param name="index">Children starting index.</param>
  /// <param name="count">Count of children to fetch.</param>
  /// <returns>Requested children.</returns>
  [NotNull]
  public IEnumerable<object> FetchChildren(object node, int index, int count)
  {
    IBindableView<ITreeModelNode> items = GetNodeChildrenOf(node);
    return Fetch(items, index, count);
  }

  [NotNull]
  private IEnumerable<object> Fetch(IBindableView<ITreeModelNode> items, int index, int count)
  {
    // The method is lazy: the lock is taken on the first MoveNext and released when enumeration
    // finishes or the enumerator is disposed, so it stays held while a caller pauses
    // mid-enumeration.
    using (SyncExtensions.Using(((IBindableView)items).Lock))
    {
      // The long sum avoids int overflow, and the bound is clipped to the current Count. For
      // example, index 3 and count 5 with 6 children yields items 3, 4 and 5.
      for (int i = index; i < Math.Min((long)index + count, items.Count); i++)
        yield return items[i];
    }
  }

  /// <summary>
  /// Checks if node has children nodes.
  /// </summary>
  /// <param name="node">[Not null] 'This' node.</param>
  /// <returns>True, if node has children</returns>
  public bool HasChildren(object node)
  {
    // A composite node whose children are not yet evaluated reports true without forcing
    // evaluation; evaluated children are checked with Any. The cast assumes such a node is also an
    // ITreeModelNode.
    ICompositeNode itemContainer = node as ICompositeNode;
    // ReSharper disable once PossibleMultipleEnumeration
    if (itemContainer != null)
      return !((ITreeModelNode)itemContainer).Children.IsEvaluated || ((ITreeModelNode)itemContainer).Children.Any();

    // Other nodes, including null for the root, go through GetNodeChildrenOf, so a disposed node
    // or a terminated model reports no children.
    return 0 != GetNodeChildrenOf(node).Count;
  }

  /// <summary>
  /// Retrieve index of child node for specified node.
  /// </summary>
  /// <param name="parent">[Not null] 'This' node.</param>
  /// <param name="child">[Not Null] Child node.</param>
  /// <returns>Index of child node.</returns>
  public int IndexOf(object parent, object child)
  {
    IBindableView<ITreeModelNode> items = GetNodeChildrenOf(parent);
    // ReSharper disable once RedundantEnumerableCastCall
    return ((IBindableView)items).IndexOf(child);
  }

  public INotifyCollectionChanged GetChangeProvider(object node)
  {
    return GetChangeProviderFor(node);
  }
}
