// Stand-in for the host platform, used only by the WPF views (built, not run: WPF does not run on
// Mono here): small collections, the index path to an item of a tree and a list for locals.
using System.Collections.Generic;

namespace JetBrains.Util.Collections
{
  /// <summary>An item of a tree and its index among its siblings.</summary>
  public class ObjectIndexPair<T>
  {
    public ObjectIndexPair(T obj, int index)
    {
      Object = obj;
    }

    public T Object { get; }
  }

  /// <summary>The path from a root of a tree down to an item, root first; the last step is the target.</summary>
  public class ObjectIndexPath<T> : List<ObjectIndexPair<T>>
  {
    public T Target => this[Count - 1].Object;
  }
}

namespace JetBrains.Util.dataStructures
{
  /// <summary>A list kept in a local variable; it allocates nothing until the first item is added.</summary>
  public struct FrugalLocalList<T>
  {
    private List<T> myItems;

    public int Count => myItems?.Count ?? 0;

    public T this[int index] => myItems[index];

    public void Add(T item) => (myItems ??= new List<T>()).Add(item);
  }
}
