/*
 * Declares that this namespace's components need the document model, project model, text control
 * and interactive UI zones.
 */
using JetBrains.Application.BuildScript.Application.Zones;
using JetBrains.DocumentModel;
using JetBrains.ProjectModel;
using JetBrains.TextControl;

namespace JetBrains.Platform.UIInteractive.Ide
{
  [ZoneMarker]
  public class ZoneMarker : IRequire<IDocumentModelZone>, IRequire<IProjectModelZone> 
    , IRequire<ITextControlsZone>, IRequire<IUIInteractiveZone>
  {
  }
}
