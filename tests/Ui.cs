using System;
using System.Runtime.ExceptionServices;
using System.Threading;
using Xunit;

// WinForms windows are opened by several tests; they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace UIInteractive.Ide.Tests
{
  public static class Ui
  {
    /// <summary>Runs the action on a new single-threaded apartment thread, as a UI thread.</summary>
    public static void Run(Action action)
    {
      ExceptionDispatchInfo failure = null;
      var thread = new Thread(() =>
      {
        try
        {
          action();
        }
        catch (Exception e)
        {
          failure = ExceptionDispatchInfo.Capture(e);
        }
      });
      thread.SetApartmentState(ApartmentState.STA);
      thread.Start();
      thread.Join();
      failure?.Throw();
    }
  }
}
