/*
 * Reports the network cards of one or more guests named in an argument of host/type/id targets
 * separated by ';'. For each target it reads the stored configuration and parses its numbered
 * network entries into cards. For one guest type it also asks the guest agent for runtime
 * addresses, keyed by normalized MAC. Configured and agent addresses for the same MAC are merged
 * into one row per card, with a status telling which sources supplied them; a target with no
 * configured cards falls back to one row per agent MAC. All targets share one client, disposed at
 * the end, and the response completes with the total row count.
 */
using System;
using DraroTec.ManagementEndpoint.Module;
using CytaTro.Server.DraroTec;
using ElviNia;
using ElviNia.Dto;
using System.Collections.Generic;

namespace DraroTec.ManagementEndpoint.Module.Proxmox;
internal partial class ProxmoxInstanceNetworkCommand : soexj
{
    private const string InstancesArgument = "Instances";
    public override string Name
    {
        get
        {
            return soeyk.tkkor(7371);
        }
    }

    /// <summary>
    /// Registers the command's argument with the base class so it appears in base.Arguments, which
    /// HandleRequest scans by name.
    /// </summary>
    public ProxmoxInstanceNetworkCommand()
    {
        base.Arguments.Add(new RalteBexModuleCommandArgument(soeyk.tkkor(7737), soeyk.tkkor(6300), true, "", true));
    }

    public override void HandleRequest(DraroTecRequest request, ResponseBuilder response)
    {
        base.HandleRequest(request, response);
        base.LogRequest(base.GetModuleOutput(request));
        string instancesArg = string.Empty;
        // If several arguments match, the last one wins. If none matches, instancesArg stays
        // empty; splitting it yields one empty entry, which is skipped, so the command completes
        // with zero rows.
        foreach (RalteBexModuleCommandArgument argument in base.Arguments)
        {
            if (string.Equals(argument.Name, soeyk.tkkor(5301)))
            {
                instancesArg = argument.GetValue(base.GetModuleOutput(request));
            }
        }
        response.AddField(soeyk.tkkor(5258), soeyk.tkkor(5258), typeof(string), isSingleValue: false, isSorting: false, isFiltering: false);
        response.AddField(soeyk.tkkor(5372), soeyk.tkkor(5372), typeof(string), isSingleValue: true);
        response.AddField(soeyk.tkkor(5138), soeyk.tkkor(5138), typeof(string), isSingleValue: true);
        response.AddField(soeyk.tkkor(5124), soeyk.tkkor(5124), typeof(string), isSingleValue: true);
        response.AddField(soeyk.tkkor(5132), soeyk.tkkor(5244), typeof(string), isSingleValue: true);
        response.AddField(soeyk.tkkor(5556), soeyk.tkkor(5556), typeof(string), isSingleValue: true);
        response.AddField(soeyk.tkkor(5567), soeyk.tkkor(5549), typeof(string), isSingleValue: true);
        response.AddField(soeyk.tkkor(5520), soeyk.tkkor(5520), typeof(string), isSingleValue: true);
        response.AddField(soeyk.tkkor(5621), soeyk.tkkor(5621), typeof(string), isSingleValue: false, isSorting: false, isFiltering: false);
        int instanceCount = 0;
        // Declared before the try so the finally can dispose it; it stays null if Create throws.
        ProxmoxClient? proxmoxClient = null;
        try
        {
            proxmoxClient = ProxmoxClientFactory.Create(dihkw, dihkx, request, dihky);
            // For example "h1/t/101;h2/t/102;" gives two targets, and the trailing empty entry is
            // skipped below.
            string[] targets = instancesArg.Split(';');
            foreach (string target in targets)
            {
                if (string.IsNullOrWhiteSpace(target))
                {
                    continue;
                }
                string[] parts = target.Split('/');
                // A target that does not split into exactly three parts, such as "h1/t" or
                // "h1/t/1/2", throws. Nothing catches that here, so later targets are not
                // processed and SendComplete is not reached, though the finally still disposes the
                // client.
                if (parts.Length != 3)
                {
                    throw new Exception(soeyk.tkkor(5610) + target + soeyk.tkkor(5432));
                }
                string host = parts[0];
                string type = parts[1];
                string vmId = parts[2];
                ProxmoxVmConfig? vmConfig = null;
                try
                {
                    // GetResult rethrows the API exception unwrapped, so it can be caught
                    // directly. A failing target gets an error entry and is skipped while later
                    // targets continue; other exception types are not caught.
                    vmConfig = proxmoxClient.GetVmConfigAsync(host, type, vmId).GetAwaiter().GetResult();
                }
                catch (ProxmoxApiException)
                {
                    response.AddError(soeyk.tkkor(5500) + target + soeyk.tkkor(5793));
                    continue;
                }

                // A null config yields no cards.
                List<NetworkCard> actualNics = ParseNetworkCards(type, vmConfig);
                Dictionary<string, List<string>>? agentIpMap = null;
                // Only one type, matched case-sensitively, asks the guest agent. If that call
                // fails, the map stays null and rows rely on configuration alone.
                if (string.Equals(type, soeyk.tkkor(5806), StringComparison.Ordinal))
                {
                    try
                    {
                        ProxmoxAgentInterfacesResponse runtimeIfaces = proxmoxClient.GetQemuAgentNetworkInterfacesAsync(host, vmId).GetAwaiter().GetResult();
                        agentIpMap = BuildAgentIpMap(runtimeIfaces);
                    }
                    catch (ProxmoxApiException) { }
                }

                // Each agent MAC becomes its own row, with empty card name and VLAN and the
                // normalized key in the MAC column. With no cards and a null map the loop below
                // runs over nothing, so the target adds no rows; an empty map also adds none.
                if (actualNics.Count == 0 && agentIpMap != null)
                {
                    foreach (KeyValuePair<string, List<string>> agentNic in agentIpMap)
                    {
                        response.AddRow(vmId, host, type, string.Empty, agentNic.Key, string.Empty, string.Join(soeyk.tkkor(5781), agentNic.Value), soeyk.tkkor(5778), RequestUtils.GetRequestSender(request));
                        instanceCount++;
                    }

                    continue;
                }

                foreach (NetworkCard nic in actualNics)
                {
                    // The configured value goes first, then each agent address not already in the
                    // list; config "x" with agent "x" and "y" gives "x", "y", joined by a fixed
                    // separator.
                    List<string> mergedIps = new List<string>();
                    if (!string.IsNullOrEmpty(nic.Ip))
                    {
                        mergedIps.Add(nic.Ip);
                    }

                    List<string>? agentIps = null;
                    // Both this key and the map's keys come from NormalizeNicIdentity, and the map
                    // ignores case, so a configured MAC matches an agent MAC written in the other
                    // case. Cards without a MAC never get agent addresses.
                    if (agentIpMap != null && !string.IsNullOrEmpty(nic.Mac) && agentIpMap.TryGetValue(NormalizeNicIdentity(nic.Mac), out agentIps))
                    {
                        foreach (string agentIp in agentIps)
                        {
                            if (!mergedIps.Contains(agentIp))
                            {
                                mergedIps.Add(agentIp);
                            }
                        }
                    }

                    string status;
                    // The status reflects where the addresses came from. With none, or with
                    // configured addresses only, it is the same value. Both sources together (the
                    // agent reporting addresses for this card) give a third value. Agent addresses
                    // only give the same value as the agent-only rows above.
                    if (mergedIps.Count == 0)
                    {
                        status = soeyk.tkkor(5884);
                    }
                    else if (!string.IsNullOrEmpty(nic.Ip) && agentIps?.Count > 0)
                    {
                        // agentIps counts every agent address for the MAC, so a card whose agent
                        // addresses all duplicated the configured one still gets this value.
                        status = soeyk.tkkor(4199);
                    }
                    else
                    {
                        status = (!string.IsNullOrEmpty(nic.Ip) ? soeyk.tkkor(5884) : soeyk.tkkor(5778));
                    }

                    // instanceCount counts rows, one per card, so a target with three cards adds
                    // three.
                    response.AddRow(vmId, host, type, nic.Name, nic.Mac, nic.Vlan, string.Join(soeyk.tkkor(5781), mergedIps), status, RequestUtils.GetRequestSender(request));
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

    /// <summary>
    /// Tries config keys made of a fixed prefix plus 0 to 63 and builds one card per non-blank
    /// entry; missing numbers are skipped.
    /// </summary>
    private static List<NetworkCard> ParseNetworkCards(string type, ProxmoxVmConfig? config)
    {
        List<NetworkCard> result = new List<NetworkCard>();
        if (config == null)
        {
            return result;
        }

        for (int index = 0; index < 64; index++)
        {
            string key = soeyk.tkkor(3897) + index;
            string? entry = config[key];
            if (!string.IsNullOrWhiteSpace(entry))
            {
                NetworkCard card = new NetworkCard();
                card.Name = key;
                // Entries are comma-separated pairs. A pair without '=' becomes a name with an
                // empty value, and both parts are trimmed, so " a = b " gives name "a" and value
                // "b".
                string[] pairs = entry.Split(',');
                foreach (string pair in pairs)
                {
                    if (!string.IsNullOrWhiteSpace(pair))
                    {
                        int separatorIndex = pair.IndexOf('=');
                        string name;
                        string value;
                        if (separatorIndex < 0)
                        {
                            name = pair.Trim();
                            value = string.Empty;
                        }
                        else
                        {
                            name = pair.Substring(0, separatorIndex).Trim();
                            value = pair.Substring(separatorIndex + 1).Trim();
                        }
                        if (string.Equals(name, soeyk.tkkor(3877), StringComparison.OrdinalIgnoreCase))
                        {
                            card.Vlan = value;
                        }
                        else if (string.Equals(name, soeyk.tkkor(3874), StringComparison.OrdinalIgnoreCase) || string.Equals(name, soeyk.tkkor(3887), StringComparison.OrdinalIgnoreCase))
                        {
                            // Either of two key names feeds Ip; a later occurrence is appended
                            // after a fixed separator instead of replacing the first.
                            if (string.IsNullOrEmpty(card.Ip))
                            {
                                card.Ip = value;
                            }
                            else
                            {
                                card.Ip += soeyk.tkkor(3883) + value;
                            }
                        }
                        else if (string.Equals(name, soeyk.tkkor(3861), StringComparison.OrdinalIgnoreCase))
                        {
                            // The explicit MAC key always sets Mac, even over a value taken
                            // earlier by the fallback below.
                            card.Mac = value;
                        }
                        else if (string.IsNullOrEmpty(card.Mac) && !string.IsNullOrEmpty(value) && IsMacAddress(value))
                        {
                            // Fallback: a value of any other key that looks like a MAC is taken,
                            // but only while Mac is still empty.
                            card.Mac = value;
                        }
                    }
                }

                // NetworkCard is a struct, so the list receives a copy; every change is made
                // before this Add, and fields never set stay null.
                result.Add(card);
            }
        }

        return result;
    }

    /// <summary>
    /// Accepts only six hex pairs joined by colons, 17 characters long. Indexes 2, 5, 8, 11 and 14,
    /// where index+1 is a multiple of 3, must be ':', and every other index must be a hex digit.
    /// "01:23:45:67:89:ab" passes; "01-23-45-67-89-ab" fails at index 2.
    /// </summary>
    private static bool IsMacAddress(string value)
    {
        if (string.IsNullOrWhiteSpace(value) || value.Length != 17)
        {
            return false;
        }
        for (int index = 0; index < value.Length; index++)
        {
            char c = value[index];
            if ((index + 1) % 3 == 0)
            {
                if (c != ':')
                {
                    return false;
                }
            }
            else if (!IsHexChar(c))
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Plain range checks: 0-9, A-F and a-f only.
    /// </summary>
    private static bool IsHexChar(char c)
    {
        if (c >= '0' && c <= '9')
        {
            return true;
        }
        if (c >= 'A' && c <= 'F')
        {
            return true;
        }
        return c >= 'a' && c <= 'f';
    }

    /// <summary>
    /// Maps each agent interface's normalized hardware address to its addresses, with keys compared
    /// ignoring case. Interfaces with no hardware address or a null address list are skipped, and
    /// interfaces with the same normalized key share one list. A key can end with an empty list
    /// when all its addresses are blank or ignored.
    /// </summary>
    private static Dictionary<string, List<string>> BuildAgentIpMap(ProxmoxAgentInterfacesResponse? agentResponse)
    {
        Dictionary<string, List<string>> result = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        // A null response or result gives an empty map rather than null, so in HandleRequest a
        // null map means only that the agent was not asked or the call failed.
        if (agentResponse?.Result == null)
        {
            return result;
        }

        foreach (ProxmoxAgentInterface item in agentResponse.Result)
        {
            if (string.IsNullOrWhiteSpace(item?.HardwareAddress) || item.IpAddresses == null)
            {
                continue;
            }
            string key = NormalizeNicIdentity(item.HardwareAddress);
            if (!result.TryGetValue(key, out var value))
            {
                value = new List<string>();
                result[key] = value;
            }
            foreach (ProxmoxAgentIpAddress ipAddress in item.IpAddresses)
            {
                if (!string.IsNullOrWhiteSpace(ipAddress?.Address) && !IsIgnoredAddress(ipAddress.Address))
                {
                    value.Add(ipAddress.Address);
                }
            }
        }

        return result;
    }

    /// <summary>
    /// Drops two exact addresses, compared case-sensitively, and any address starting with a fixed
    /// prefix, regardless of case.
    /// </summary>
    private static bool IsIgnoredAddress(string address)
    {
        return string.Equals(address, soeyk.tkkor(3957)) || string.Equals(address, soeyk.tkkor(3967)) || address.StartsWith(soeyk.tkkor(3963), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Name is the config key the card came from; Ip may hold several addresses joined by a fixed
    /// separator.
    /// </summary>
    private struct NetworkCard
    {
        public string Name;

        public string Mac;

        public string Vlan;

        public string Ip;
    }
}
