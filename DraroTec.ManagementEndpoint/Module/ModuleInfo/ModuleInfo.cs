using System.Collections.Generic;
using System.Linq;

namespace DraroTec.ManagementEndpoint.Module.ModuleInfo
{
    /// <summary>
    /// The module that describes the other modules: ModuleManager adds it beside the modules it
    /// loaded, and it is resolved by its namespace like the other modules' IDs.
    /// </summary>
    public class ModuleInfo : RalteBexModuleBase
    {
        /// <summary>
        /// Copies the modules, so a list that this module is added to afterwards does not hold it.
        /// </summary>
        public ModuleInfo(IEnumerable<IRoyalManagementEndpointModule> modules)
        {
            Modules = modules.ToArray();
        }

        public override string ModuleID => typeof(ModuleInfo).Namespace;

        public IReadOnlyList<IRoyalManagementEndpointModule> Modules { get; }
    }
}
