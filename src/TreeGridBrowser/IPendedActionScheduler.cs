/*
 * Declares one operation: handing an action to a scheduler to run.
 */
using System;

namespace JetBrains.Platform.UIInteractive.Ide.TreeGridBrowser
{
  public interface IPendedActionScheduler
  {
    void Schedule(Action action);
  }
}
