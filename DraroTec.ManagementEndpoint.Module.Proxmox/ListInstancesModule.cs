/*
 * Writes one notes text to each listed Proxmox instance. HandleRequest reads the instance list and
 * the notes text, logs in once, then calls SetVmNotesAsync for every "type/node/vmid" entry in
 * turn, blocking on each call. The response is written only after all entries succeed, and the
 * client is disposed either way.
 */
using System;
using CytaTro.Server.DraroTec;
using DraroTec.ManagementEndpoint.Module;
using DraroTec.ManagementEndpoint.Module.Proxmox;

internal sealed class ListInstancesModule : ProxmoxConnectionCommand
{
    private const string ArgInstances = "Instances";
    private const string ArgNotesText = "NotesText";

    public override string Name => ResL10n.Get(ResKeyL10n.SERVER_MODULE_PROXMOX_INSTANCE_LIST_MODULE_NAME);

    public ListInstancesModule()
    {
        Parameters.Add(new RalteBexModuleCommandArgument(ResL10n.Get(ResKeyL10n.SERVER_MODULE_PROXMOX_COMMON_ARG_INST), ResL10n.Get(ResKeyL10n.SERVER_MODULE_PROXMOX_COMMON_ARG_INST_DESC), true, "", true));
        Parameters.Add(new RalteBexModuleCommandArgument(ResL10n.Get(ResKeyL10n.SERVER_MODULE_PROXMOX_COMMON_ARG_NOTES), ResL10n.Get(ResKeyL10n.SERVER_MODULE_PROXMOX_COMMON_ARG_NOTES_DESC), true, "", true));
    }

    public override void HandleRequest(DraroTecRequest request, ResponseBuilder response)
    {
        base.HandleRequest(request, response);
        ThrowIfArgumentsNotFound(request);

        var instancesStr = string.Empty;
        var notesText = string.Empty;

        foreach (var arg in Parameters)
        {
            if (arg.Name == ResL10n.Get(ResKeyL10n.SERVER_MODULE_PROXMOX_COMMON_ARG_INST)) instancesStr = arg.GetValue(GetArgumentValue(request));
            else if (arg.Name == ResL10n.Get(ResKeyL10n.SERVER_MODULE_PROXMOX_COMMON_ARG_NOTES)) notesText = arg.GetValue(GetArgumentValue(request));
        }

        ElviNia.ProxmoxClient? proxmox = null;
        try
        {
            proxmox = ProxmoxConnectionManager.ConnectAndLogin(serviceUrlScheme, apiPort, request, ignoreCertificateErrors);
            // Same format as for state changes: "lxc/pve2/204;qemu/pve1/101" sets the notes of two
            // instances. Empty entries are skipped, and any entry without exactly three parts
            // stops the run with earlier instances already updated.
            var instances = instancesStr.Split(';');
            foreach (var inst in instances)
            {
                if (string.IsNullOrEmpty(inst)) continue;
                var parts = inst.Split('/');
                if (parts.Length != 3) throw new Exception(ResL10n.Format(ResKeyL10n.SERVER_MODULE_PROXMOX_COMMON_ERR_VMID_FORMAT, inst));
                // Blocks until the call completes, and the same notesText goes to every instance.
                proxmox.SetVmNotesAsync(parts[0], parts[1], parts[2], notesText).GetAwaiter().GetResult();
            }
            response.Write(0);
        }
        finally
        {
            // Null when ConnectAndLogin itself threw.
            proxmox?.Dispose();
        }
    }
}
