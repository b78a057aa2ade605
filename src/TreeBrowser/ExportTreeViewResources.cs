using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Resources;

namespace JetBrains.Platform.UIInteractive.Ide.TreeBrowser {
 [GeneratedCode("System.Resources.Tools.StronglyTypedResourceBuilder", "4.0.0.0"), DebuggerNonUserCode]
  internal class ExportTreeViewResources {
    private static ResourceManager resourceMan;
    private static CultureInfo resourceCulture;
    internal ExportTreeViewResources() {
    }

    [EditorBrowsable(EditorBrowsableState.Advanced)]
    internal static ResourceManager ResourceManager {
      get {
        if (object.ReferenceEquals(resourceMan, null)) {
          var resourceManager = new ResourceManager("JetBrains.UI.SrcView.TreeBrowser.ExportTreeViewResources", typeof (ExportTreeViewResources).Assembly);
          resourceMan = resourceManager;
        }
        return resourceMan;
      }
    }

    [EditorBrowsable(EditorBrowsableState.Advanced)]
    internal static CultureInfo Culture {
      get {
        return resourceCulture;
      }
      set {
        resourceCulture = value;
      }
    }
  }
}
