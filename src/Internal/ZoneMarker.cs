/*
 * Declares that code in this namespace requires the internal visibility zone.
 */
using JetBrains.Application.BuildScript.Application.Zones;

namespace JetBrains.Platform.UIInteractive.Ide.Internal;

[ZoneMarker]
public class ZoneMarker : IRequire<IInternalVisibilityZone>
{
}
