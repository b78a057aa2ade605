/*
 * Base class for tree export providers. A subclass's GetExporter supplies an exporter, a title and
 * an optional parent window, and Export returns false when no exporter comes back. Otherwise
 * Export hands PrepareData a callback that runs a cancelable task needing the UI thread. Under the
 * shell read lock, that task writes the export into a temporary file with the format's extension.
 * When the task succeeds, ExportTreeViewDialog is shown over the file.
 */
using System;
using System.Windows.Forms;
using JetBrains.Annotations;
using JetBrains.Application.DataContext;
using JetBrains.Application.Progress;
using JetBrains.Application.StdApplicationUI;
using JetBrains.Application.Threading;
using JetBrains.Application.UI.Components;
using JetBrains.Application.UI.Help;
using JetBrains.Application.UI.Progress;
using JetBrains.Application.UI.TreeBrowser;
using JetBrains.UI.StdApplicationUI;
using JetBrains.Util;

namespace JetBrains.Platform.UIInteractive.Ide.TreeBrowser
{
  public abstract class ExportTreeProviderBase : IExportTreeProvider
  {
    [NotNull] private readonly UITaskExecutorSwitchingImplementation myUITaskExecutorSwitchingImplementation;
    [NotNull] private readonly IShellLocks myLocks;
    [CanBeNull] private readonly IMainWindow myMainWindow;

    /// <summary>
    /// Only the executor is null-checked; locks is stored unchecked, and mainWindow may be null.
    /// </summary>
    protected ExportTreeProviderBase([NotNull] UITaskExecutorSwitchingImplementation uiTaskExecutorSwitchingImplementation, IShellLocks locks, IMainWindow mainWindow = null)
    {
      if (uiTaskExecutorSwitchingImplementation == null) throw new ArgumentNullException("uiTaskExecutorSwitchingImplementation");
      myUITaskExecutorSwitchingImplementation = uiTaskExecutorSwitchingImplementation;
      myLocks = locks;
      myMainWindow = mainWindow;
    }

    public virtual int Priority => 1;

    public abstract bool IsApplicable(IDataContext context, ExportTreeViewFormat exportFormat);

    /// <summary>
    /// A null exporter comes with a null title, and a non-null exporter with a non-null title;
    /// Export relies on this only through its null check.
    /// </summary>
    [ContractAnnotation("=> null,title: null; => notnull,title: notnull")]
    public abstract ITreeExporter GetExporter([NotNull] IDataContext context, ExportTreeViewFormat exportFormat, bool onlySelection,
                                              bool recursively, out string title, out IWin32Window uiParent);

    public bool Export(IDataContext context, ExportTreeViewFormat exportFormat, bool onlySelection, bool recursively)
    {
      string title;
      IWin32Window uiParent;
      var exporter = GetExporter(context, exportFormat, onlySelection, recursively, out title, out uiParent);
      if (exporter == null)
        return false;

      // Both components are resolved before PrepareData, so the callback uses the data context's
      // services without reading the context again.
      var uiApplication = context.GetComponent<IUIApplication>();
      var helpSystem = context.GetComponent<HelpSystem>();
      exporter.PrepareData(() =>
        {
          // A parent window supplied by GetExporter wins; otherwise the active window of the
          // optional main window is tried.
          var parentWin32Window = uiParent ?? IMainWindowEx.TryGetActiveWindow(myMainWindow);
          var cancelable = TaskCancelable.Enabled;
          // tempFile is assigned only inside the task, so the dialog below can only see a file the
          // task actually wrote.
          FileSystemPath tempFile = FileSystemPath.Empty;
          var executor = myUITaskExecutorSwitchingImplementation.CreateExecutor(TaskThreadAffinity.RequiresUI, parentWin32Window);
          // When ExecuteTask reports false, the callback returns without showing the dialog;
          // Export's true result only means an exporter was found.
          if(!executor.ExecuteTask(String.Format("Export {0}", title), cancelable, 
            progress =>
            {
              // The read lock is held for the whole write, so exporter.Export reads data while no
              // write under these shell locks runs.
              myLocks.ExecuteWithReadLock(() =>
              {
                progress.TaskName = "Preparing data...";
                // The file is created with the format's extension, and the exporter writes
                // straight into its stream.
                tempFile = FileSystemDefinition.CreateTemporaryFile(null, exportFormat.Extension, "", stream => exporter.Export(progress, stream));
              });
            }))
            return;
          
          using (var dialog = new ExportTreeViewDialog(uiApplication, title, exportFormat, tempFile, helpSystem))
            dialog.ShowDialog(parentWin32Window);
        });
      return true;
    }
  }
}
