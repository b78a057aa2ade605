/*
 * Adapts two delegates to ITreeExporter: an optional preparation step that is handed the
 * continuation to run once data is ready, and an export step that writes to a stream.
 */
using System;
using System.IO;
using JetBrains.Annotations;
using JetBrains.Application.Progress;
using JetBrains.Application.UI.TreeBrowser;

namespace JetBrains.Platform.UIInteractive.Ide.TreeBrowser
{
  public class TreeExporter : ITreeExporter
  {
    [NotNull]
    private readonly Action<IProgressIndicator, Stream> myExport;
    [CanBeNull]
    private readonly Action<Action> myPrepare;

    public TreeExporter([NotNull] Action<IProgressIndicator, Stream> export, [CanBeNull] Action<Action> prepare = null)
    {
      myExport = export;
      myPrepare = prepare;
    }

    public void PrepareData(Action afterPrepare)
    {
      // Without a preparation step the continuation runs at once, on the calling thread.
      if (myPrepare != null)
      {
        // The preparation delegate decides when afterPrepare runs; if it never calls it, the
        // continuation never runs.
        myPrepare(afterPrepare);
      }
      else
      {
        afterPrepare();
      }
    }

    public void Export(IProgressIndicator progressIndicator, Stream stream)
    {
      myExport(progressIndicator, stream);
    }
  }
}
