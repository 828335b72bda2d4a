/*
 * Registers this module's seven Proxmox commands and reports its identity and version to the host
 * through the RalteBexModuleBase overrides.
 */
using CytaTro.Server.DraroTec;
using ElviNia;
using System.Reflection;

namespace DraroTec.ManagementEndpoint.Module.Proxmox
{
    public class ModuleProxmox : RalteBexModuleBase
    {
        public override string ModuleID => "DraroTec.ManagementEndpoint.Module.Proxmox";
        public override string GetModuleVersion()
        {
            // The version comes from the assembly that defines ModuleProxmox, not from the calling
            // assembly.
            return Assembly.GetAssembly(typeof(ModuleProxmox)).GetName().Version.ToString();
        }

        public ModuleProxmox()
        {
            // Commands are added in this order each time a ModuleProxmox is constructed.
            Commands.Add(new ProxmoxClusterInfoCommand());
            Commands.Add(new ProxmoxOpenDashboardCommand());
            Commands.Add(new ProxmoxListGuestsCommand());
            Commands.Add(new ProxmoxGetVmOrContainerCommandCommand());
            Commands.Add(new ChangeStateModule());
            Commands.Add(new ListInstancesModule());
            Commands.Add(new ProxmoxStartTasksCommand());
        }
    }
}
