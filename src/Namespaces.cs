// In-house namespaces that game files import (LumiOfelia1stCutscene, UIButtonsMatrix, PlayerHitter,
// LaceSpawner) but take no type from. Declaring them, even empty, lets those using lines compile;
// Engine.Input declares Engine too.
namespace Engine.Input { }
namespace Engine.Saving { }
namespace Shadowstar { }
namespace AldeVan { }
