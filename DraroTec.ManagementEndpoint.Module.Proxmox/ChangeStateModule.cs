/*
 * Changes the power state of one or more Proxmox instances. HandleRequest reads the instance list,
 * target state and wait flag, and rejects an unknown state before connecting. It then logs in once
 * and, for each "type/node/vmid" entry, sends the mapped action (ToProxmoxAction) and adds an
 * Instance/UPID row. With the wait flag set, it blocks until that entry's task finishes. The
 * response is written only after every entry has succeeded, and a client that was created is
 * disposed either way.
 */
using System;
using System.Collections.Generic;
using CytaTro.Server.DraroTec;
using DraroTec.ManagementEndpoint.Module;
using DraroTec.ManagementEndpoint.Module.Proxmox;

internal sealed class ChangeStateModule : ProxmoxConnectionCommand
{
    private const string ArgInstances = "Instances";
    private const string ArgState = "ChangeState";
    private const string ArgWaitForTask = "WaitForTask";

    /// <summary>
    /// Case-insensitive, so "start" and "START" both pass; the state is mapped to the cluster's
    /// power action (ToProxmoxAction) before being sent.
    /// </summary>
    private static readonly HashSet<string> ValidStates = new(StringComparer.OrdinalIgnoreCase)
    {
        "Start", "Shutdown", "Quit", "Reboot", "Pause", "Resume", "Reset"
    };

    public override string Name => ResL10n.Get(ResKeyL10n.SERVER_MODULE_PROXMOX_CHANGE_STATE_MODULE_NAME);

    public ChangeStateModule()
    {
        Parameters.Add(new RalteBexModuleCommandArgument(ResL10n.Get(ResKeyL10n.SERVER_MODULE_PROXMOX_COMMON_ARG_INST), ResL10n.Get(ResKeyL10n.SERVER_MODULE_PROXMOX_COMMON_ARG_INST_DESC), true, "", true));
        Parameters.Add(new RalteBexModuleCommandArgument(ResL10n.Get(ResKeyL10n.SERVER_MODULE_PROXMOX_COMMON_ARG_STATE), ResL10n.Get(ResKeyL10n.SERVER_MODULE_PROXMOX_CHANGE_STATE_ARG_DESC), true, "", true));
        Parameters.Add(new RalteBexModuleCommandArgument(ResL10n.Get(ResKeyL10n.SERVER_MODULE_PROXMOX_COMMON_ARG_WAIT), ResL10n.Get(ResKeyL10n.SERVER_MODULE_PROXMOX_CHANGE_STATE_ARG_WAIT_DESC), false, "false", true));
    }

    public override void HandleRequest(DraroTecRequest request, ResponseBuilder response)
    {
        base.HandleRequest(request, response);
        ThrowIfArgumentsNotFound(request);

        var instancesStr = string.Empty;
        var changeState = string.Empty;
        bool waitForTask = false;

        foreach (var arg in Parameters)
        {
            if (arg.Name == ResL10n.Get(ResKeyL10n.SERVER_MODULE_PROXMOX_COMMON_ARG_INST)) instancesStr = arg.GetValue(GetArgumentValue(request));
            else if (arg.Name == ResL10n.Get(ResKeyL10n.SERVER_MODULE_PROXMOX_COMMON_ARG_STATE)) changeState = arg.GetValue(GetArgumentValue(request));
            else if (arg.Name == ResL10n.Get(ResKeyL10n.SERVER_MODULE_PROXMOX_COMMON_ARG_WAIT)) bool.TryParse(arg.GetValue(GetArgumentValue(request)), out waitForTask);
        }

        // Checked before any connection is made. An empty or unknown state such as "Stop" fails
        // here, and the message lists every accepted state.
        if (!ValidStates.Contains(changeState)) 
        {
            throw new Exception(ResL10n.Format(ResKeyL10n.SERVER_MODULE_PROXMOX_CHANGE_STATE_ERR_INVALID_STATE, changeState, string.Join(", ", ValidStates)));
        }

        // One row per instance with the task that changes it, so that callers can wait on it.
        response.AddColumn("Instance", "Instance", typeof(string), true);
        response.AddColumn("UPID", "UPID", typeof(string), true);
        ElviNia.ProxmoxClient? proxmox = null;

        try
        {
            proxmox = ProxmoxConnectionManager.ConnectAndLogin(serviceUrlScheme, apiPort, request, ignoreCertificateErrors);

            // Entries are separated by ';' and each is "type/node/vmid": "qemu/pve1/101" gives
            // type "qemu", node "pve1" and vmid "101". Empty entries, such as the one after a
            // trailing ';', are skipped.
            var instances = instancesStr.Split(';');
            foreach (var inst in instances)
            {
                if (string.IsNullOrEmpty(inst)) continue;
                var parts = inst.Split('/');
                if (parts.Length != 3) throw new Exception(ResL10n.Format(ResKeyL10n.SERVER_MODULE_PROXMOX_COMMON_ERR_VMID_FORMAT, inst));

                var type = parts[0];
                var node = parts[1];
                var vmid = parts[2];

                // The type test is an exact, case-sensitive match on "lxc". When this throws, the
                // entries before it have already been changed.
                if (type == "lxc" && (changeState.Equals("Pause", StringComparison.OrdinalIgnoreCase) || changeState.Equals("Resume", StringComparison.OrdinalIgnoreCase)))
                {
                    throw new Exception(ResL10n.Format(ResKeyL10n.SERVER_MODULE_PROXMOX_CHANGE_STATE_ERR_LXC_PAUSE, type, vmid, changeState));
                }

                var upid = proxmox.ChangeStateAsync(type, node, vmid, ToProxmoxAction(changeState)).GetAwaiter().GetResult();
                response.AddRow(inst, upid);

                // Waiting happens inside the loop, so with waitForTask the next instance is not
                // changed until this task finishes. An empty UPID still gets its row but is never
                // waited on.
                if (waitForTask && !string.IsNullOrEmpty(upid)) 
                {
                    proxmox.WaitForTaskToFinishAsync(node, upid).GetAwaiter().GetResult();
                }
            }
            
            response.Write(0);
        }
        finally
        {
            // proxmox is still null when ConnectAndLogin throws, hence the null check.
            proxmox?.Dispose();
        }
    }

    /// <summary>
    /// The cluster's power action for a state: Quit is "stop" and Pause is "suspend"; the other
    /// states are actions of the same name in lower case.
    /// </summary>
    private static string ToProxmoxAction(string state)
    {
        // Lower-cases first, so "Quit" and "QUIT" both give "stop", and "Shutdown" passes through
        // as "shutdown".
        return state.ToLowerInvariant() switch
        {
            "quit" => "stop",
            "pause" => "suspend",
            var action => action
        };
    }
}
