/*
 * Lets a node presenter ask its host to schedule its content update.
 */
namespace JetBrains.Platform.UIInteractive.Ide.TreeGridBrowser
{
  public interface ITreeModelNodePresenterHost
  {
    void ScheduleUpdate(TreeModelNodePresenter presenter);
  }
}
