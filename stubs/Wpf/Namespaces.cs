// Stand-in for the host platform, used only by the WPF views (built, not run: WPF does not run on
// Mono here): namespaces that the views import but from which they use nothing. Each holds one
// empty marker so that the imports resolve.
namespace JetBrains.Application.Threading.SyncDispatcher { internal static class NamespaceMarker { } }
namespace JetBrains.Application.UI.BindableLinq.Extensions { internal static class NamespaceMarker { } }
namespace JetBrains.Application.UI.BindableLinq.Extensions.Leafable { internal static class NamespaceMarker { } }
namespace JetBrains.Application.UI.Controls { internal static class NamespaceMarker { } }
namespace JetBrains.Application.UI.Utils.Keyboard { internal static class NamespaceMarker { } }
namespace JetBrains.Application.UI.Utils.Triggering { internal static class NamespaceMarker { } }
namespace JetBrains.TextControl.ErrorStripeToolTip { internal static class NamespaceMarker { } }
namespace JetBrains.UI.Anchoring2DRevised { internal static class NamespaceMarker { } }
namespace JetBrains.UI.Avalon.Brushes { internal static class NamespaceMarker { } }
namespace JetBrains.UI.DataContext.AvalonIntegration { internal static class NamespaceMarker { } }
namespace JetBrains.Util.Text { internal static class NamespaceMarker { } }
