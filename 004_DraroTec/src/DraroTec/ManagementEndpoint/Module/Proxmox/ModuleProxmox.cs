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
            return Assembly.GetAssembly(typeof(ModuleProxmox)).GetName().Version.ToString();
        }

        public ModuleProxmox()
        {
            Commands.Add(new soexh());
            Commands.Add(new soexd());
            Commands.Add(new soexa());
            Commands.Add(new soewz());
            Commands.Add(new soexf());
            Commands.Add(new soexg());
            Commands.Add(new soexb());
            Commands.Add(new soexc());
            Commands.Add(new soexe());
            Commands.Add(new ProxmoxStartTasksCommand());
        }
    }
}
