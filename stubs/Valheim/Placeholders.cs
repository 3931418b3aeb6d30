// Stand-in for Valheim (assembly_valheim, assembly_guiutils): namespaces the mod imports but uses nothing from.
// Each holds one internal placeholder so that its `using` directive resolves.
namespace GUIUtils
{
    internal static class Placeholder { }
}

namespace Valheim.UI
{
    internal static class Placeholder { }
}
