// Stand-in for the host platform: the contracts of the tree-list view's model providers.
using System;
using System.Collections;
using System.Collections.Generic;

namespace JetBrains.Application.UI.Controls.TreeListView.Contracts
{
  public enum ResetType
  {
    HardReset
  }

  public delegate void ResetChangeDelegate(ITreeModelChangeTracker sender, object node, ResetType resetType);

  public interface ITreeModelChangeTracker
  {
    event Action<ITreeModelChangeTracker> ModelChanging;
    event ResetChangeDelegate NotifyReset;
    event Action<ITreeModelChangeTracker> ModelChanged;
  }

  public interface ITreeStateRestoreSupportAdvanced
  {
    IEnumerable<object> FromIdentity(object identity);
    object GetParent(object model);
  }

  public interface ITreeStateRestoreSupportSimple
  {
    object GetIdentity(object model);
    ITreeStateRestoreSupportAdvanced GetAdvanced();
  }

  public interface ITreeModelProvider
  {
    object Root { get; }
    bool HasChildren(object model);
    IList GetChildren(object parent);
    ITreeModelChangeTracker GetChangeTracker();
    IEqualityComparer<object> GetCustomComparer();
    ITreeStateRestoreSupportSimple GetStateRestoreSupport();
  }
}

namespace JetBrains.Application.UI.Controls.TreeGrid.Helpers
{
  public class ValueChangedEventArgs<T> : EventArgs
  {
    public ValueChangedEventArgs(T oldValue, T newValue)
    {
      OldValue = oldValue;
      NewValue = newValue;
    }

    public T OldValue { get; }
    public T NewValue { get; }
  }
}

namespace JetBrains.Application.UI.Controls.TreeGrid
{
  /// <summary>Runs UI actions now where the state allows, or later.</summary>
  public interface IActionInvocator
  {
    bool TryExecute(Action action);
    void ExecuteOrQueue(Action action);
    void Queue(Action action);
  }
}
