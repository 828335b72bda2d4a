/*
 * Gives Proxmox commands their shared connection settings. It registers three optional arguments
 * with defaults and, on each request, copies their values into protected fields. Derived commands
 * call base.HandleRequest first, so these fields hold the current request's values before they
 * connect.
 */
using System;
using System.Collections.Generic;
using CytaTro.Server.DraroTec;
using ElviNia;
using DraroTec.ManagementEndpoint.Module;

internal class ProxmoxConnectionCommand : RalteBexModuleCommandBase
{
    protected const string ServiceUrlSchemeArgument = "ServiceUrlScheme";
    protected const string ApiPortArgument = "ApiPort";
    protected const string IgnoreCertificateErrorsArgument = "IgnoreCertificateErrors";
    public override string Name => "Proxmox.Connection";
    protected string serviceUrlScheme = "https";
    protected int apiPort = 8006;
    protected bool ignoreCertificateErrors = false;
    public ProxmoxConnectionCommand()
    {
        Parameters.Add(new("ServiceUrlScheme", "", false, "https", true));
        Parameters.Add(new("ApiPort", "", false, "8006", true));
        Parameters.Add(new("IgnoreCertificateErrors", "", false, "False", true));
    }
    public override void HandleRequest(DraroTecRequest request, ResponseBuilder response)
    {
        // Parameters also holds the arguments a derived command adds. Their names match none of
        // the three checks below, so the loop passes over them.
        List<RalteBexModuleCommandArgument>.Enumerator enumerator = Parameters.GetEnumerator();
        try
        {
            while (enumerator.MoveNext())
            {
                RalteBexModuleCommandArgument current = enumerator.Current;
                if (current.Name == "ServiceUrlScheme")
                {
                    // The scheme is taken as given, with no check of its value.
                    serviceUrlScheme = current.GetValue(GetArgumentValue(request));
                    continue;
                }
                if (current.Name == "ApiPort")
                {
                    // TryParse writes 0 when parsing fails, and any value of 0 or below falls back
                    // to 8006. For example, "abc" gives 0 and then 8006, and "-1" also gives 8006.
                    int.TryParse(current.GetValue(GetArgumentValue(request)), out apiPort);
                    if (apiPort <= 0)
                    {
                        apiPort = 8006;
                    }
                    continue;
                }
                if (current.Name == "IgnoreCertificateErrors")
                {
                    // TryParse writes false when parsing fails, so a value such as "yes" leaves
                    // certificate errors not ignored.
                    bool.TryParse(current.GetValue(GetArgumentValue(request)), out ignoreCertificateErrors);
                }
            }
        }
        finally
        {
            ((IDisposable)enumerator).Dispose();
        }
    }
}
