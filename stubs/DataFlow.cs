// Stand-in for the host platform: lifetimes, signals and properties.
// A lifetime runs its termination actions in reverse order when it ends; a signal calls its
// subscribers for as long as their lifetimes last; a property fires its Change signal on each new value.
using System;
using System.Collections.Generic;

namespace JetBrains.DataFlow
{
  public class Lifetime
  {
    private readonly Stack<Action> myTerminationActions = new Stack<Action>();

    public bool IsTerminated { get; private set; }

    public void AddAction(Action action)
    {
      if (IsTerminated)
        action();
      else
        myTerminationActions.Push(action);
    }

    public void AddBracket(Action opening, Action closing)
    {
      if (IsTerminated)
        return;
      opening();
      AddAction(closing);
    }

    internal void Terminate()
    {
      if (IsTerminated)
        return;
      IsTerminated = true;
      while (myTerminationActions.Count > 0)
        myTerminationActions.Pop()();
    }
  }

  public class LifetimeDefinition : IDisposable
  {
    public Lifetime Lifetime { get; } = new Lifetime();

    public void Terminate() => Lifetime.Terminate();

    public void Dispose() => Terminate();
  }

  public static class Lifetimes
  {
    public static LifetimeDefinition Define() => new LifetimeDefinition();

    public static LifetimeDefinition Define(Lifetime parent)
    {
      var definition = new LifetimeDefinition();
      parent.AddAction(definition.Terminate);
      return definition;
    }
  }

  public interface ISignal<T>
  {
    void Advise(Lifetime lifetime, Action<T> handler);
    void Fire(T value);
  }

  public interface ISimpleSignal
  {
    void Advise(Lifetime lifetime, Action handler);
    void Fire();
  }

  public class Signal<T> : ISignal<T>
  {
    private readonly List<Action<T>> myHandlers = new List<Action<T>>();

    public void Advise(Lifetime lifetime, Action<T> handler)
    {
      lifetime.AddBracket(() => myHandlers.Add(handler), () => myHandlers.Remove(handler));
    }

    /// <summary>Stands for the host's hook advising; the flag is not used here.</summary>
    public void Advise(Lifetime lifetime, bool isBackground, Action<T> handler) => Advise(lifetime, handler);

    public void Fire(T value)
    {
      foreach (var handler in myHandlers.ToArray())
        handler(value);
    }
  }

  public class SimpleSignal : ISimpleSignal
  {
    private readonly Signal<object> mySignal = new Signal<object>();

    public void Advise(Lifetime lifetime, Action handler) => mySignal.Advise(lifetime, _ => handler());

    public void Fire() => mySignal.Fire(null);
  }

  public class PropertyChangedEventArgs<T>
  {
    public PropertyChangedEventArgs(T @new)
    {
      New = @new;
    }

    public T New { get; }
    public bool HasNew => true;
  }

  public interface IProperty<T>
  {
    T Value { get; set; }
    ISignal<PropertyChangedEventArgs<T>> Change { get; }
  }

  public class Property<T> : IProperty<T>
  {
    private T myValue;

    public Property(string id, T value = default)
    {
      myValue = value;
    }

    public ISignal<PropertyChangedEventArgs<T>> Change { get; } = new Signal<PropertyChangedEventArgs<T>>();

    public T Value
    {
      get => myValue;
      set
      {
        if (EqualityComparer<T>.Default.Equals(myValue, value))
          return;
        myValue = value;
        Change.Fire(new PropertyChangedEventArgs<T>(value));
      }
    }
  }

  public static class DataFlowExtensions
  {
    public static void Advise<T>(this ISignal<T> signal, Lifetime lifetime, Action handler) => signal.Advise(lifetime, _ => handler());

    public static void Advise_HasNew<T>(this ISignal<PropertyChangedEventArgs<T>> signal, Lifetime lifetime, Action<PropertyChangedEventArgs<T>> handler)
    {
      signal.Advise(lifetime, args =>
      {
        if (args.HasNew)
          handler(args);
      });
    }

    public static void SetValue<T>(this IProperty<T> property, T value) => property.Value = value;

    /// <summary>Runs the handler with a nested lifetime for each stretch during which the value is true.</summary>
    public static void WhenTrue(this IProperty<bool> property, Lifetime lifetime, Action<Lifetime> handler)
    {
      LifetimeDefinition current = null;
      void Update(bool value)
      {
        if (value && current == null)
        {
          current = Lifetimes.Define(lifetime);
          handler(current.Lifetime);
        }
        else if (!value && current != null)
        {
          var ending = current;
          current = null;
          ending.Terminate();
        }
      }

      property.Change.Advise(lifetime, args => Update(args.New));
      Update(property.Value);
    }
  }
}
