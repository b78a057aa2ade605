using JetBrains.DataFlow;

namespace JetBrains.Platform.UIInteractive.Ide.TreeGridBrowser.Revised;

/// <summary>
/// A selection-changed signal that a subclass fires from the view events it listens to for the
/// lifetime.
/// </summary>
internal abstract class SelectedItemsChangedSignalBase : ISelectedItemsChangedSignal
{
  private readonly Lifetime myLifetime;

  protected SelectedItemsChangedSignalBase(Lifetime lifetime)
  {
    myLifetime = lifetime;
  }

  public ISimpleSignal Changed { get; } = new SimpleSignal();

  protected void Fire()
  {
    // Events that arrive after the lifetime has ended are not passed on.
    if (!myLifetime.IsTerminated)
      Changed.Fire();
  }
}
