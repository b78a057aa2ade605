// Stand-in for the host platform: the code annotation attributes. They carry no behaviour.
using System;

namespace JetBrains.Annotations
{
  [AttributeUsage(AttributeTargets.All)]
  public sealed class NotNullAttribute : Attribute
  {
  }

  [AttributeUsage(AttributeTargets.All)]
  public sealed class CanBeNullAttribute : Attribute
  {
  }

  [AttributeUsage(AttributeTargets.Method)]
  public sealed class ContractAnnotationAttribute : Attribute
  {
    public ContractAnnotationAttribute(string contract)
    {
    }
  }
}
