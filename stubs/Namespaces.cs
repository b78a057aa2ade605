// Stand-in for the host platform: namespaces that the project's files import but from which they
// use nothing. Each holds one empty marker so that the imports resolve.
namespace JetBrains.ActionManagement { internal static class NamespaceMarker { } }
namespace JetBrains.Diagnostics { internal static class NamespaceMarker { } }
namespace JetBrains.Extension { internal static class NamespaceMarker { } }
namespace JetBrains.Util.Reflection { internal static class NamespaceMarker { } }
namespace JetBrains.UI.StdApplicationUI.SearchControl { internal static class NamespaceMarker { } }
namespace JetBrains.UI.Styling { internal static class NamespaceMarker { } }
namespace JetBrains.UI.Styling.Keys { internal static class NamespaceMarker { } }
namespace JetBrains.UI.Styling.Skinning { internal static class NamespaceMarker { } }
