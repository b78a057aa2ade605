// Stand-in for the host platform: data contexts, data constants and data rules. A data context
// answers data constants from its rules and components from the instances it was given.
using System;
using System.Collections.Generic;
using System.Linq;
using JetBrains.Application.DataContext;

namespace JetBrains.Application.DataContext
{
  public abstract class DataConstant
  {
    protected DataConstant(string name)
    {
    }

    public abstract object GetValue(IDataContext context);
  }

  public class DataConstant<T> : DataConstant
  {
    public DataConstant(string name) : base(name)
    {
    }

    public override object GetValue(IDataContext context) => context.GetData(this);
  }

  public interface IDataRule
  {
    DataConstant Constant { get; }
    object GetValue(IDataContext context);
  }

  public interface IDataContext
  {
    T GetData<T>(DataConstant<T> constant);
    T GetComponent<T>() where T : class;
    T TryGetComponent<T>() where T : class;
  }

  public static class DataContextExtensions
  {
    public static bool CheckAllNotNull(this IDataContext context, params DataConstant[] constants) =>
      constants.All(constant => constant.GetValue(context) != null);
  }

  public static class DataRules
  {
    public static IList<IDataRule> AddRule<T>(string creator, DataConstant<T> constant, T value) =>
      new List<IDataRule>().AddRule(creator, constant, value);

    public static IList<IDataRule> AddRule<T>(this IList<IDataRule> rules, string creator, DataConstant<T> constant, T value) =>
      rules.AddRule(creator, constant, _ => value);

    public static IList<IDataRule> AddRule<T>(this IList<IDataRule> rules, string creator, DataConstant<T> constant, Func<IDataContext, T> getValue)
    {
      rules.Add(new DataRule<T>(constant, getValue));
      return rules;
    }

    private class DataRule<T> : IDataRule
    {
      private readonly Func<IDataContext, T> myGetValue;

      public DataRule(DataConstant<T> constant, Func<IDataContext, T> getValue)
      {
        Constant = constant;
        myGetValue = getValue;
      }

      public DataConstant Constant { get; }
      public object GetValue(IDataContext context) => myGetValue(context);
    }
  }

  /// <summary>Answers each data constant from the first rule given for it, and components by type.</summary>
  public class SimpleDataContext : IDataContext
  {
    private readonly IList<IDataRule> myRules;
    private readonly object[] myComponents;

    public SimpleDataContext(IEnumerable<IDataRule> rules, params object[] components)
    {
      myRules = rules.ToList();
      myComponents = components;
    }

    public T GetData<T>(DataConstant<T> constant)
    {
      var rule = myRules.FirstOrDefault(r => r.Constant == constant);
      return rule == null ? default : (T) rule.GetValue(this);
    }

    public T GetComponent<T>() where T : class =>
      TryGetComponent<T>() ?? throw new InvalidOperationException("No component of type " + typeof(T).Name);

    public T TryGetComponent<T>() where T : class => myComponents.OfType<T>().FirstOrDefault();
  }
}
