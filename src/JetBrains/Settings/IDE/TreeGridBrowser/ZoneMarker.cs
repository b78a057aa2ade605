/*
 * Marks this namespace's zone as requiring the interactive UI zone.
 */
using JetBrains.Application.BuildScript.Application.Zones;

namespace JetBrains.Settings.IDE.TreeGridBrowser
{
  [ZoneMarker]
  public class ZoneMarker : IRequire<IUIInteractiveZone>
  {
  }
}
