using JetBrains.Annotations;
using JetBrains.Application.ResultList;
using JetBrains.DataFlow;
using JetBrains.IDE.ResultList;

namespace JetBrains.Platform.UIInteractive.Ide.ResultList;

/// <summary>
/// The state of a result list view that the publisher behaviours feed: while keyboard focus is within
/// the view, or once one of its items is executed, its handler becomes the current result list.
/// </summary>
public class UIResultListPublisherAutomation
{
  public UIResultListPublisherAutomation([NotNull] Lifetime lifetime, [NotNull] ResultListManager resultListManager, [NotNull] IResultListHandler handler)
  {
    IsKeyboardFocusWithin.WhenTrue(lifetime, _ => resultListManager.CurrentResultList.Value = handler);
    ItemExecuted.Advise(lifetime, () => resultListManager.CurrentResultList.Value = handler);
  }

  public IProperty<bool> IsKeyboardFocusWithin { get; } = new Property<bool>("IsKeyboardFocusWithin");

  public ISimpleSignal ItemExecuted { get; } = new SimpleSignal();
}
