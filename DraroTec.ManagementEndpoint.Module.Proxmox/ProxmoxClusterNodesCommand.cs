/*
 * Fetches the cluster status through a Proxmox client, declares seven response fields, and adds a
 * row for each status item whose type matches a fixed string. It then completes the response with
 * the number of rows added.
 */
using System;
using System.Collections.Generic;
using DraroTec.ManagementEndpoint.Module;
using CytaTro.Server.DraroTec;
using ElviNia;
using ElviNia.Dto;

namespace DraroTec.ManagementEndpoint.Module.Proxmox;
internal class ProxmoxClusterNodesCommand : soexj
{
    public override string Name
    {
        get
        {
            return soeyk.tkkor(7360);
        }
    }

    public override void HandleRequest(DraroTecRequest request, ResponseBuilder response)
    {
        base.HandleRequest(request, response);
        response.AddField(soeyk.tkkor(7778), soeyk.tkkor(7778), typeof(string), isSingleValue: true);
        response.AddField(soeyk.tkkor(8105), soeyk.tkkor(8168), typeof(string), isSingleValue: true);
        response.AddField(soeyk.tkkor(8155), soeyk.tkkor(8155), typeof(bool), isSingleValue: true);
        response.AddField(soeyk.tkkor(8128), soeyk.tkkor(8128), typeof(bool), isSingleValue: true);
        response.AddField(soeyk.tkkor(6677), soeyk.tkkor(6662), typeof(long), isSingleValue: false);
        response.AddField(soeyk.tkkor(6765), soeyk.tkkor(6765), typeof(string), isSingleValue: false);
        response.AddField(soeyk.tkkor(6726), soeyk.tkkor(6726), typeof(string), isSingleValue: false);
        // Declared before the try so the finally can dispose it; it stays null if Create throws.
        ProxmoxClient? proxmoxClient = null;
        int instanceCount = 0;
        try
        {
            proxmoxClient = ProxmoxClientFactory.Create(dihkw, dihkx, request, dihky);
            // GetResult blocks until the call finishes and rethrows its exception unwrapped.
            // Nothing here catches it, so a failure skips SendComplete once the client is
            // disposed.
            List<ProxmoxClusterStatusItem> list = proxmoxClient.GetClusterStatusAsync().GetAwaiter().GetResult();
            // A null list completes with zero rows, as an empty list does.
            if (list == null)
            {
                list = new List<ProxmoxClusterStatusItem>();
            }
            foreach (ProxmoxClusterStatusItem item in list)
            {
                // Items of any other type are skipped and not counted; the match ignores case.
                if (string.Equals(item.Type, soeyk.tkkor(7088), StringComparison.OrdinalIgnoreCase))
                {
                    // Online and Local are true only for exactly 1; null strings become empty.
                    response.AddRow(item.Name ?? string.Empty, item.Identifier ?? string.Empty, item.Online == 1, item.Local == 1, item.Nodeid, item.IpAddress ?? string.Empty, RequestUtils.GetRequestSender(request));
                    instanceCount++;
                }
            }
        }
        finally
        {
            DisposeClient(proxmoxClient);
        }
        response.SendComplete(instanceCount);
    }
}
