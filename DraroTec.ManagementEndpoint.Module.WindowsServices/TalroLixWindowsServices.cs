/*
 * Runs named actions on one or more Windows services as endpoint module commands, and carries them
 * out through either System.Management (WMI) or Microsoft.Management.Infrastructure (CIM). Each
 * command class registers its arguments in its constructor. Its HandleRequest then makes one call
 * that takes the request, the argument list, an action string, CommandProvider and the response,
 * and throws the result's text when that text is not empty. ServiceCommandExecutor splits the
 * ';'-separated service list and acts on each name in turn. It gathers per-service errors instead
 * of stopping at the first one, and on return code 3 it handles the dependents and retries once.
 * The request's argument set is shared, mutable state: handlers and the executor rewrite the
 * service-name value in it so that nested calls act on other names, and on the normal path they
 * put the full list back before returning. ServiceHelper turns a numeric return code into message
 * text for those errors.
 */
using DraroTec.ManagementEndpoint.Module.WindowsServices;

/// <summary>
/// Restart command. It checks the guard first, stops only the listed services that are running,
/// waits, and then starts the full list. Stop and start failures are reported together as one
/// thrown error.
/// </summary>
internal class ModuleCommand_RestartService : DraroTec.ManagementEndpoint.Module.RalteBexModuleCIMCommandBase
{
    public override string Name
    {
        get
        {
            return cvevl.oemku(5064);
        }
    }

    /// <summary>
    /// Key under which the service list is registered and read back from the request's argument
    /// dictionary. HandleRequest temporarily writes a different value under this same key around
    /// the stop call.
    /// </summary>
    private static readonly string ServiceNameArgument = cvevl.oemku(7527);

    /// <summary>
    /// Optional timeout key, registered by the constructor with a default value of 10000.
    /// </summary>
    private static readonly string TimeoutArgument = cvevl.oemku(7507);

    /// <summary>
    /// Adds two entries to the list that nreqkz.nreqky(this) returns. The first is the service
    /// list: required, with an empty default. The second is the timeout: not required, with 10000
    /// as its default, boxed through nreqlc. Both entries pass true as the last flag.
    /// </summary>
    public ModuleCommand_RestartService()
    {
        nreqlb.nreqky(nreqkz.nreqky(this), nreqla.nreqky(ServiceNameArgument, cvetz.qvkjw, true, "", true));
        System.Collections.Generic.List<DraroTec.ManagementEndpoint.Module.RalteBexModuleCommandArgument> arguments = nreqkz.nreqky(this);
        string argumentName = TimeoutArgument;
        string argumentType = cvetz.qvkjv;
        bool isRequired = false;
        int defaultTimeout = 10000;
        nreqlb.nreqky(arguments, nreqla.nreqky(argumentName, argumentType, isRequired, nreqlc.nreqky(ref defaultTimeout), true));
    }

    /// <summary>
    /// Succeeds by writing 0L to the response. Fails by throwing a single error text, or by
    /// throwing from the guard before any service is touched.
    /// </summary>
    public override void HandleRequest(CytaTro.Server.DraroTec.DraroTecRequest request, CytaTro.Server.DraroTec.ResponseBuilder response)
    {
        // The same pair of preparation calls opens every HandleRequest in this file, and both run
        // before any argument is read.
        nreqld.nreqky(this, request, response);
        nreqlf.nreqky(this, nreqle.nreqky(request));
        // Starts empty, so a request without the key still gives Split one empty entry rather than
        // a null to fail on.
        string serviceNames = "";
        string stopError;
        string startError;
        // Walks the whole dictionary instead of indexing it. If more than one key passes the
        // nreqlj comparison, the last one enumerated wins.
        System.Collections.Generic.Dictionary<string, string>.Enumerator argumentEnumerator = nreqlg.nreqky(nreqle.nreqky(request));
        try
        {
            while (nreqll.nreqky(ref argumentEnumerator))
            {
                System.Collections.Generic.KeyValuePair<string, string> argument = nreqlh.nreqky(ref argumentEnumerator);
                if (nreqlj.nreqky(nreqli.nreqky(ref argument), ServiceNameArgument))
                {
                    serviceNames = nreqlk.nreqky(ref argument);
                }
            }
        }
        finally
        {
            // The dictionary enumerator is a struct taken by ref, so it is disposed explicitly
            // once the scan ends, even if a call inside it throws.
            argumentEnumerator.Dispose();
        }
        // The self-restart guard runs only when this test on the target is true; it checks each
        // ';'-separated name, so the endpoint's own service is caught within a list too.
        if (nreqnm.nreqky(nreqmn.nreqky(request)))
        {
            // Example: with serviceNames "a;b", both "a" and "b" are compared against the two
            // fixed names, and a match on either one throws before anything is stopped or started.
            foreach (string serviceName in (serviceNames ?? "").Split(';'))
            {
                if (nreqlj.nreqky(serviceName, cvevl.oemku(5298)) || nreqlj.nreqky(serviceName, cvevl.oemku(6672)))
                {
                    throw nreqlp.nreqky(cvevl.oemku(8037));
                }
            }
        }
        // Stays empty when nothing is running, so in that case only the start result can fail the
        // command.
        stopError = "";
        // Only the listed services that are running are stopped; with none, only the start is
        // attempted. The 3000 ms pause after the stop gives the services time to go down before
        // the start, which acts on the whole list again.
        string runningNames = string.Join(";", System.Linq.Enumerable.Where((serviceNames ?? "").Split(';'), serviceName => nreqnn.nreqky(request, serviceName, CommandProvider)));
        // Example: with "a;b;c" where only b and c are running, runningNames is "b;c". The stop
        // call sees "b;c", and after the argument is written back, the start sees "a;b;c". If none
        // are running, runningNames is "" and this block is skipped.
        if (runningNames.Length > 0)
        {
            // The stop call reads its names from the request rather than from a parameter, so the
            // subset has to be written into the request before the call.
            nreqoi.nreqky(nreqle.nreqky(request), ServiceNameArgument, runningNames);
            object stopResult = nreqlm.nreqky(request, nreqkz.nreqky(this), cvevl.oemku(7983), CommandProvider, response);
            nreqoi.nreqky(nreqle.nreqky(request), ServiceNameArgument, serviceNames);
            string stopText;
            // A null result counts the same as empty text, which means no error.
            if (stopResult == null)
            {
                stopText = null;
            }
            else
            {
                stopText = nreqln.nreqky(stopResult);
            }
            if (stopText == null)
            {
                stopText = "";
            }
            stopError = stopText;
            nreqno.nreqky(3000);
        }
        // The start runs even when the stop reported errors. Both texts are kept and judged
        // together below.
        object startResult = nreqlm.nreqky(request, nreqkz.nreqky(this), cvevl.oemku(7955), CommandProvider, response);
        string startText;
        if (startResult == null)
        {
            startText = null;
        }
        else
        {
            startText = nreqln.nreqky(startResult);
        }
        if (startText == null)
        {
            startText = "";
        }
        startError = startText;
        // When both calls fail, only the stop text is thrown. For example, stop "x" with start "y"
        // throws "x", while stop "" with start "y" throws "y".
        if (!nreqlo.nreqky(stopError) || !nreqlo.nreqky(startError))
        {
            throw nreqlp.nreqky(!nreqlo.nreqky(stopError) ? stopError : startError);
        }
        // Reached only when both texts pass nreqlo. The 0L written here is the success value.
        nreqlq.nreqky(response, 0L);
    }

    /// <summary>
    /// Resolves hostName and the local host name to address lists. It returns true if any resolved
    /// address passes nreqnr or matches any local address through nreqns. Any exception from that
    /// work is swallowed, and the name is then compared with three fixed strings instead.
    /// </summary>
    public static bool IsLocalHost(string hostName)
    {
        try
        {
            var addresses = nreqnp.nreqky(hostName);
            var localAddresses = nreqnp.nreqky(nreqnq.nreqky());

            foreach (var address in addresses)
            {
                // Tested before the inner loop, so such an address returns true without being
                // compared against the local list.
                if (nreqnr.nreqky(address))
                    return true;

                foreach (var local in localAddresses)
                {
                    if (nreqns.nreqky(address, local))
                        return true;
                }
            }
        }
        catch
        {
        }

        // Reached both after a swallowed exception and after a resolution that matched nothing, so
        // these fixed names are the last check on every path that has not already returned true.
        if (nreqlj.nreqky(hostName, cvevl.oemku(7891)) || nreqlj.nreqky(hostName, cvevl.oemku(7885)) || nreqlj.nreqky(hostName, cvevl.oemku(7856)))
            return true;

        return false;
    }
}
/// <summary>
/// Runs one fixed action string on the listed services. Unlike the restart command, it has no
/// guard, no running filter and no pause.
/// </summary>
internal class ModuleCommand_ServiceAction : DraroTec.ManagementEndpoint.Module.RalteBexModuleCIMCommandBase
{
    public override string Name
    {
        get
        {
            return cvevl.oemku(4885);
        }
    }

    private static readonly string ServiceNameArgument = cvevl.oemku(7028);

    private static readonly string TimeoutArgument = cvevl.oemku(6237);

    /// <summary>
    /// Same two registrations as the restart command, using this class's own keys, with the same
    /// 10000 timeout default.
    /// </summary>
    public ModuleCommand_ServiceAction()
    {
        nreqlb.nreqky(nreqkz.nreqky(this), nreqla.nreqky(ServiceNameArgument, cvetz.qvkjw, true, "", true));
        System.Collections.Generic.List<DraroTec.ManagementEndpoint.Module.RalteBexModuleCommandArgument> arguments = nreqkz.nreqky(this);
        string argumentName = TimeoutArgument;
        string argumentType = cvetz.qvkjv;
        bool isRequired = false;
        int defaultTimeout = 10000;
        nreqlb.nreqky(arguments, nreqla.nreqky(argumentName, argumentType, isRequired, nreqlc.nreqky(ref defaultTimeout), true));
    }

    /// <summary>
    /// One call with action string cvevl.oemku(5265) and this command's argument list. Its result
    /// alone decides success or failure.
    /// </summary>
    public override void HandleRequest(CytaTro.Server.DraroTec.DraroTecRequest request, CytaTro.Server.DraroTec.ResponseBuilder response)
    {
        nreqld.nreqky(this, request, response);
        nreqlf.nreqky(this, nreqle.nreqky(request));
        // A null result and an empty one both mean success. Any other text becomes the thrown
        // message unchanged.
        object result = nreqlm.nreqky(request, nreqkz.nreqky(this), cvevl.oemku(5265), CommandProvider, response);
        string resultText;
        if (result == null)
        {
            resultText = null;
        }
        else
        {
            resultText = nreqln.nreqky(result);
        }
        if (resultText == null)
        {
            resultText = "";
        }
        string error = resultText;
        if (!nreqlo.nreqky(error))
        {
            throw nreqlp.nreqky(error);
        }
        nreqlq.nreqky(response, 0L);
    }
}

namespace DraroTec.ManagementEndpoint.Module.WindowsServices {

/// <summary>
/// Same flow as ServiceAction, with its own name, argument keys and action string. The restart
/// command's running filter is not applied here.
/// </summary>
public class ModuleCommand_StopService : RalteBexModuleCIMCommandBase
{
    public override string Name
    {
        get
        {
            return global::cvevl.oemku(5011);
        }
    }

    private static readonly string ServiceNameArgument = global::cvevl.oemku(5260);

    private static readonly string TimeoutArgument = global::cvevl.oemku(6857);

    public ModuleCommand_StopService()
    {
        global::nreqlb.nreqky(global::nreqkz.nreqky(this), global::nreqla.nreqky(ServiceNameArgument, global::cvetz.qvkjw, true, "", true));
        System.Collections.Generic.List<RalteBexModuleCommandArgument> arguments = global::nreqkz.nreqky(this);
        string argumentName = TimeoutArgument;
        string argumentType = global::cvetz.qvkjv;
        bool isRequired = false;
        int defaultTimeout = 10000;
        global::nreqlb.nreqky(arguments, global::nreqla.nreqky(argumentName, argumentType, isRequired, global::nreqlc.nreqky(ref defaultTimeout), true));
    }

    public override void HandleRequest(CytaTro.Server.DraroTec.DraroTecRequest request, CytaTro.Server.DraroTec.ResponseBuilder response)
    {
        global::nreqld.nreqky(this, request, response);
        global::nreqlf.nreqky(this, global::nreqle.nreqky(request));
        // Any non-empty text fails the whole command with that text as the message. A null or
        // empty result lets the method write 0L.
        object result = global::nreqlm.nreqky(request, global::nreqkz.nreqky(this), global::cvevl.oemku(5436), CommandProvider, response);
        string resultText;
        if (result == null)
        {
            resultText = null;
        }
        else
        {
            resultText = global::nreqln.nreqky(result);
        }
        if (resultText == null)
        {
            resultText = "";
        }
        string error = resultText;
        if (!global::nreqlo.nreqky(error))
        {
            throw global::nreqlp.nreqky(error);
        }
        global::nreqlq.nreqky(response, 0L);
    }
}
/// <summary>
/// Module entry point. It reports its version from its assembly and a fixed ID, and builds its
/// command list in the constructor.
/// </summary>
public class TalroLixWindowsServices : RalteBexModuleBase
{
    public override string GetModuleVersion()
    {
        // Taken from the assembly that contains this type, so the value follows that assembly's
        // version rather than a constant.
        return System.Reflection.Assembly.GetAssembly(typeof(global::DraroTec.ManagementEndpoint.Module.WindowsServices.TalroLixWindowsServices)).GetName().Version.ToString();
    }

    public override string ModuleID
    {
        get
        {
            return "DraroTec.ManagementEndpoint.Module.WindowsServices";
        }
    }
    /// <summary>
    /// Registers six commands in a fixed order. Three are the classes above, and the others are
    /// cveuc, cveua and cveub. Each constructor runs here and registers that command's own
    /// arguments.
    /// </summary>
    public TalroLixWindowsServices()
    {
        base.Commands.Add((IRalteBexModuleCommand)new global::cveuc());
        base.Commands.Add((IRalteBexModuleCommand)new global::ModuleCommand_ServiceAction());
        base.Commands.Add((IRalteBexModuleCommand)new ModuleCommand_StopService());
        base.Commands.Add((IRalteBexModuleCommand)new global::ModuleCommand_RestartService());
        base.Commands.Add((IRalteBexModuleCommand)new global::cveua());
        base.Commands.Add((IRalteBexModuleCommand)new global::cveub());
    }
}
}
/// <summary>
/// Static helpers that run an action on a ';'-separated service list over WMI or CIM, test whether
/// a service is running, and list a service's dependents by name. All of them read their inputs
/// from the request and the argument list they are given.
/// </summary>
internal class ServiceCommandExecutor
{
    /// <summary>
    /// Key matched against each argument's name through nreqlv and nreqlj. All three keys below are
    /// read in one pass over the argument list.
    /// </summary>
    private static string ServiceNamesArgument = cvevl.oemku(631);

    private static string TimeoutArgument = cvevl.oemku(611);

    private static string StartModeArgument = cvevl.oemku(603);

    /// <summary>
    /// Class name passed to nreqou for every CIM invocation in ExecuteCim.
    /// </summary>
    private static readonly string ServiceClassName = cvevl.oemku(597);

    /// <summary>
    /// Pattern that nreqms fills with the escaped service name for both running-state queries.
    /// </summary>
    private static string ServiceQuery = cvevl.oemku(579);

    /// <summary>
    /// Makes a name safe to place inside a quoted query value. Example: a'b\c becomes a\'b\\c. A
    /// null input returns null.
    /// </summary>
    private static string EscapeWql(string value)
    {
        if (value == null)
        {
            return null;
        }
        // Backslashes are doubled first. Doing it later would also double the backslashes that the
        // quote replacements add.
        return value.Replace("\\", "\\\\").Replace("'", "\\'").Replace("\"", "\\\"");
    }

    /// <summary>
    /// The fixed provider string, or nreqma returning true, selects the first call. That is the
    /// call ExecuteCim uses for its retry. Otherwise the call ExecuteWmi uses for its retry is
    /// made. Both receive isRetry false, so a top-level call may still retry once.
    /// </summary>
    public static object Execute(CytaTro.Server.DraroTec.DraroTecRequest request, System.Collections.Generic.List<DraroTec.ManagementEndpoint.Module.RalteBexModuleCommandArgument> arguments, string action, string commandProvider, CytaTro.Server.DraroTec.ResponseBuilder response)
    {
        if (nreqlj.nreqky(commandProvider, cvevl.oemku(5016)) || nreqma.nreqky())
        {
            return nreqnt.nreqky(request, arguments, action, response, false);
        }
        else
        {
            return nreqnu.nreqky(request, arguments, action, response, false);
        }
    }

    /// <summary>
    /// Parses the arguments, then invokes the action on each named service through
    /// ManagementObject. It returns the gathered error text, or "" when nothing failed.
    /// </summary>
    public static object ExecuteWmi(CytaTro.Server.DraroTec.DraroTecRequest request, System.Collections.Generic.List<DraroTec.ManagementEndpoint.Module.RalteBexModuleCommandArgument> arguments, string action, CytaTro.Server.DraroTec.ResponseBuilder response, bool isRetry = false)
    {
        // Throws before any argument is read when nreqmf rejects nreqme's value.
        // IsServiceRunningWmi and GetDependentServicesWmi open with the same check.
        if (!nreqmf.nreqky(nreqme.nreqky()))
            throw nreqmg.nreqky();
        string serviceNames = string.Empty;
        int timeout = 0;
        string startMode = string.Empty;
        bool hasErrors;
        System.Text.StringBuilder errors;
        // Each value is resolved through nreqlw together with the request's argument set. A
        // rewrite of that set by a caller therefore changes what this pass reads.
        System.Collections.Generic.List<DraroTec.ManagementEndpoint.Module.RalteBexModuleCommandArgument>.Enumerator argumentEnumerator = nreqlt.nreqky(arguments);
        DraroTec.ManagementEndpoint.Module.RalteBexModuleCommandArgument argument;
        try
        {
            while (nreqlx.nreqky(ref argumentEnumerator))
            {
                argument = nreqlu.nreqky(ref argumentEnumerator);
                if (nreqlj.nreqky(nreqlv.nreqky(argument), ServiceNamesArgument))
                {
                    serviceNames = nreqlw.nreqky(argument, nreqle.nreqky(request));
                }
                else if (nreqlj.nreqky(nreqlv.nreqky(argument), TimeoutArgument))
                {
                    timeout = nreqnv.nreqky(nreqlw.nreqky(argument, nreqle.nreqky(request)));
                }
                else if (nreqlj.nreqky(nreqlv.nreqky(argument), StartModeArgument))
                {
                    startMode = nreqlw.nreqky(argument, nreqle.nreqky(request));
                }
            }
        }
        finally
        {
            argumentEnumerator.Dispose();
        }
        // When nreqnw flags the list, the whole call fails with a message naming the key, instead
        // of returning success for zero services.
        if (nreqnw.nreqky(serviceNames))
        {
            throw nreqnx.nreqky(nreqms.nreqky(cvevl.oemku(5599), ServiceNamesArgument));
        }
        hasErrors = false;
        // Errors accumulate across services, so one failing service does not stop the loop.
        errors = nreqny.nreqky();
        // StringSplitOptions.None keeps empty entries; for example, "a;;b" gives "a", "", "b".
        // Entries for which nreqlo is true are skipped just below.
        var servicesArr = nreqnz.nreqky(serviceNames, ';', System.StringSplitOptions.None);
        foreach (var serviceName in servicesArr)
        {
            if (nreqlo.nreqky(serviceName))
            {
                continue;
            }
            // The object path is built from a prefix, the escaped name and a suffix, so quotes or
            // backslashes in a name stay inside the key value.
            string servicePath = nreqlz.nreqky(cvevl.oemku(7007), EscapeWql(serviceName), cvevl.oemku(6955));
            System.Management.ManagementObject service = nreqoa.nreqky(request, servicePath, cvevl.oemku(7160));
            try
            {
                System.Management.ManagementBaseObject inParams = null;
                if (nreqlj.nreqky(action, cvevl.oemku(7139)))
                {
                    // Parameters are fetched only for the one action tested here, which carries
                    // the start mode. Every other action is invoked with null parameters.
                    inParams = nreqob.nreqky(service, action);
                    nreqoc.nreqky(inParams, cvevl.oemku(7116), startMode);
                }
                var outParams = nreqod.nreqky(service, action, inParams, null);
                // The unboxing cast requires the output value to be a uint. Any other type throws,
                // and the catch below records that against this service.
                uint returnCode = (uint)nreqoe.nreqky(outParams, cvevl.oemku(6814));
                if (returnCode != 0u)
                {
                    // Code 3 (the service has running dependents) on the two actions tested here
                    // stops the dependents and retries once; any other failure, and code 3 on the
                    // retry, is recorded below.
                    if (returnCode == 3u && !isRetry && (nreqlj.nreqky(action, cvevl.oemku(6639)) || nreqlj.nreqky(action, cvevl.oemku(6601))))
                    {
                        bool dependentsHandled = true;
                        var dependentEnumerator = nreqog.nreqky(nreqof.nreqky(request, serviceName));
                        try
                        {
                            while (nreqol.nreqky(ref dependentEnumerator))
                            {
                                string dependentName = nreqoh.nreqky(ref dependentEnumerator);
                                // Overwrites the request's service-name argument with this
                                // dependent before recursing, so the nested call acts on the
                                // dependent alone. The argument is restored below.
                                nreqoi.nreqky(nreqle.nreqky(request), cvevl.oemku(6588), dependentName);
                                // Each dependent goes through the same five-argument call the
                                // command classes use, with a fixed provider string. An error from
                                // any dependent marks the set as not handled, which skips the
                                // retry.
                                var dependentResult = nreqlm.nreqky(request, arguments, action, cvevl.oemku(6323), response);
                                string dependentText;
                                if (dependentResult == null)
                                {
                                    dependentText = null;
                                }
                                else
                                {
                                    dependentText = nreqln.nreqky(dependentResult);
                                }
                                if (dependentText == null)
                                {
                                    dependentText = "";
                                }
                                string dependentError = dependentText;
                                // Unlike the CIM path, every dependent is followed by a 3000 ms
                                // wait, whether it failed or not.
                                nreqno.nreqky(3000);
                                if (!nreqlo.nreqky(dependentError))
                                {
                                    dependentsHandled = false;
                                    // The entry joins a prefix, the parent service name, a
                                    // separator and the dependent's error text, so the report
                                    // shows which service's dependents failed.
                                    nreqok.nreqky(errors, nreqoj.nreqky(cvevl.oemku(6327), serviceName, cvevl.oemku(8041), dependentError));
                                    hasErrors = true;
                                }
                            }
                        }
                        finally
                        {
                            dependentEnumerator.Dispose();
                        }
                        // Retries only once: the retry passes isRetry = true, so a second code
                        // 3 is recorded as a failure.
                        if (dependentsHandled)
                        {
                            // Sets the service-name argument to the current service so the
                            // retry acts on it alone.
                            nreqoi.nreqky(nreqle.nreqky(request), cvevl.oemku(6588), serviceName);
                            // The retry's errors join those of the other services, and the loop
                            // goes on with the next name.
                            string retryError = nreqln.nreqky(nreqnu.nreqky(request, arguments, action, response, true));
                            if (!nreqlo.nreqky(retryError))
                            {
                                nreqok.nreqky(errors, retryError);
                                hasErrors = true;
                            }
                        }
                        // Restores the whole list, so the caller's next step (the start of a
                        // restart) acts on it rather than on the last name set here.
                        nreqoi.nreqky(nreqle.nreqky(request), cvevl.oemku(6588), serviceNames);
                    }
                    else
                    {
                        string actionText;
                        if (nreqlj.nreqky(action, cvevl.oemku(6639)))
                        {
                            actionText = cvevl.oemku(7963);
                        }
                        else if (nreqlj.nreqky(action, cvevl.oemku(6601)))
                        {
                            actionText = cvevl.oemku(7721);
                        }
                        else
                        {
                            actionText = "";
                        }
                        // This throw is caught by the catch at the end of the same iteration. Its
                        // message becomes one error entry, and the loop moves on to the next name.
                        throw nreqlp.nreqky(nreqon.nreqky(cvevl.oemku(7705), nreqom.nreqky(returnCode, actionText), action));
                    }
                }
            }
            catch (System.Exception ex)
            {
                // The entry starts with the service name and a separator, followed by text from
                // the exception, another fixed piece and nreqop's value, all joined by nreqoq.
                nreqok.nreqky(errors, nreqoq.nreqky(new string[] { serviceName, cvevl.oemku(8041), nreqoo.nreqky(ex), cvevl.oemku(7897), nreqop.nreqky() }));
                hasErrors = true;
            }
        }
        // The joined text goes back to the caller. Callers treat an empty result as success.
        if (hasErrors)
        {
            return nreqln.nreqky(errors);
        }
        return "";
    }

    /// <summary>
    /// Uses the same argument pass, splitting, error collection and code-3 rule as ExecuteWmi. The
    /// difference is that it invokes through nreqou with key properties and reads the return code
    /// from the response, not from output parameters.
    /// </summary>
    public static object ExecuteCim(CytaTro.Server.DraroTec.DraroTecRequest request, System.Collections.Generic.List<DraroTec.ManagementEndpoint.Module.RalteBexModuleCommandArgument> arguments, string action, CytaTro.Server.DraroTec.ResponseBuilder response, bool isRetry = false)
    {
        string serviceNames = string.Empty;
        int timeout = 0;
        string startMode = string.Empty;
        bool hasErrors;
        System.Text.StringBuilder errors;
        System.Collections.Generic.List<DraroTec.ManagementEndpoint.Module.RalteBexModuleCommandArgument>.Enumerator argumentEnumerator = nreqlt.nreqky(arguments);
        DraroTec.ManagementEndpoint.Module.RalteBexModuleCommandArgument argument;
        try
        {
            while (nreqlx.nreqky(ref argumentEnumerator))
            {
                argument = nreqlu.nreqky(ref argumentEnumerator);
                if (nreqlj.nreqky(nreqlv.nreqky(argument), ServiceNamesArgument))
                {
                    serviceNames = nreqlw.nreqky(argument, nreqle.nreqky(request));
                }
                else if (nreqlj.nreqky(nreqlv.nreqky(argument), TimeoutArgument))
                {
                    timeout = nreqnv.nreqky(nreqlw.nreqky(argument, nreqle.nreqky(request)));
                }
                else if (nreqlj.nreqky(nreqlv.nreqky(argument), StartModeArgument))
                {
                    startMode = nreqlw.nreqky(argument, nreqle.nreqky(request));
                }
            }
        }
        finally
        {
            argumentEnumerator.Dispose();
        }
        if (nreqnw.nreqky(serviceNames))
        {
            throw nreqnx.nreqky(nreqms.nreqky(cvevl.oemku(7252), ServiceNamesArgument));
        }
        hasErrors = false;
        errors = nreqny.nreqky();
        var services = nreqnz.nreqky(serviceNames, ';', System.StringSplitOptions.None);
        foreach (var serviceName in services)
        {
            try
            {
                // Here the empty-entry check sits inside the try, but continue still moves
                // straight to the next name.
                if (nreqlo.nreqky(serviceName))
                {
                    continue;
                }
                // A fresh parameter set is built for each service, and only the action tested next
                // adds the start mode to it.
                var inParams = nreqor.nreqky();
                if (nreqlj.nreqky(action, cvevl.oemku(7226)))
                {
                    nreqot.nreqky(inParams, nreqos.nreqky(cvevl.oemku(7210), startMode, Microsoft.Management.Infrastructure.CimFlags.Key));
                }
                var keyProperties = nreqor.nreqky();
                // The service name is passed as a key property, which picks out the instance that
                // nreqou acts on.
                nreqot.nreqky(keyProperties, nreqos.nreqky(cvevl.oemku(7204), serviceName, Microsoft.Management.Infrastructure.CimFlags.Key));
                // The namespace joins CimManager.MANAGEMENT_NAMESPACE and nreqmn.nreqky(request)
                // through nreqms. The CIM running-state and dependent queries use the same
                // namespace.
                nreqou.nreqky(ServiceClassName, nreqms.nreqky(DraroTec.ManagementEndpoint.Module.Helper.CimManager.MANAGEMENT_NAMESPACE, nreqmn.nreqky(request)), action, request, response, keyProperties, inParams);
                // The code is read from the response after this service's invocation, and it is
                // read again below for the code-3 test and for the message.
                if (nreqov.nreqky(response) != 0)
                {
                    // Same rule as ExecuteWmi: code 3 on the two actions tested here stops the
                    // dependents and retries once; any other failure, and code 3 on the retry, is
                    // recorded below.
                    if (nreqov.nreqky(response) == 3 && !isRetry && (nreqlj.nreqky(action, cvevl.oemku(7195)) || nreqlj.nreqky(action, cvevl.oemku(7190))))
                    {
                        bool dependentsHandled = true;
                        var dependentEnumerator = nreqog.nreqky(nreqow.nreqky(request, serviceName));
                        try
                        {
                            while (nreqol.nreqky(ref dependentEnumerator))
                            {
                                string dependentName = nreqoh.nreqky(ref dependentEnumerator);
                                nreqoi.nreqky(nreqle.nreqky(request), cvevl.oemku(7170), dependentName);
                                // Dependents come from nreqow rather than from the WMI list call.
                                // Each one is handled through the five-argument call with a fixed
                                // provider string.
                                var dependentResult = nreqlm.nreqky(request, arguments, action, cvevl.oemku(7422), response);
                                string dependentText;
                                if (dependentResult == null)
                                {
                                    dependentText = null;
                                }
                                else
                                {
                                    dependentText = nreqln.nreqky(dependentResult);
                                }
                                if (dependentText == null)
                                {
                                    dependentText = "";
                                }
                                string dependentError = dependentText;
                                if (!nreqlo.nreqky(dependentError))
                                {
                                    dependentsHandled = false;
                                    nreqok.nreqky(errors, nreqoj.nreqky(cvevl.oemku(7410), serviceName, cvevl.oemku(7345), dependentError));
                                    hasErrors = true;
                                }
                            }
                        }
                        finally
                        {
                            dependentEnumerator.Dispose();
                        }
                        // Retries once with isRetry = true so a second code 3 is recorded as a
                        // failure instead of recursing again.
                        if (dependentsHandled)
                        {
                            nreqoi.nreqky(nreqle.nreqky(request), cvevl.oemku(7170), serviceName);
                            // The retry's errors join those of the other services, and the loop
                            // goes on with the next name.
                            string retryError = nreqln.nreqky(nreqnt.nreqky(request, arguments, action, response, true));
                            if (!nreqlo.nreqky(retryError))
                            {
                                nreqok.nreqky(errors, retryError);
                                hasErrors = true;
                            }
                        }
                        // Restores the whole list, as on the WMI path.
                        nreqoi.nreqky(nreqle.nreqky(request), cvevl.oemku(7170), serviceNames);
                    }
                    else
                    {
                        string actionText;
                        if (nreqlj.nreqky(action, cvevl.oemku(7195)))
                        {
                            actionText = cvevl.oemku(7346);
                        }
                        else if (nreqlj.nreqky(action, cvevl.oemku(7190)))
                        {
                            actionText = cvevl.oemku(7338);
                        }
                        else
                        {
                            actionText = "";
                        }
                        // The code read from the response is cast to uint for the translation. As
                        // on the WMI path, the catch below turns this throw into an error entry
                        // for this service.
                        throw nreqlp.nreqky(nreqon.nreqky(cvevl.oemku(7330), nreqom.nreqky((uint)nreqov.nreqky(response), actionText), action));
                    }
                }
            }
            catch (System.Exception ex)
            {
                nreqok.nreqky(errors, nreqoq.nreqky(new string[] { serviceName, cvevl.oemku(7345), nreqoo.nreqky(ex), cvevl.oemku(7302), nreqop.nreqky() }));
                hasErrors = true;
            }
        }
        if (hasErrors)
        {
            return nreqln.nreqky(errors);
        }
        return "";
    }

    /// <summary>
    /// Same provider rule as Execute: the fixed string or nreqma selects the first call, and
    /// otherwise the second is made. Each takes only the request and the name.
    /// </summary>
    public static bool IsServiceRunning(CytaTro.Server.DraroTec.DraroTecRequest request, string serviceName, string commandProvider)
    {
        if (nreqlj.nreqky(commandProvider, cvevl.oemku(891)) || nreqma.nreqky())
        {
            return nreqox.nreqky(request, serviceName);
        }
        else
        {
            return nreqoy.nreqky(request, serviceName);
        }
    }

    /// <summary>
    /// Queries the shared namespace with the escaped name and looks only at the first instance
    /// returned. It compares one property's text with a fixed value, and no instance gives false.
    /// </summary>
    public static bool IsServiceRunningCim(CytaTro.Server.DraroTec.DraroTecRequest request, string serviceName)
    {
        var query = nreqms.nreqky(ServiceQuery, EscapeWql(serviceName));
        CytaTro.Server.DraroTec.ResponseBuilder response = nreqoz.nreqky();
        Microsoft.Management.Infrastructure.CimSession session = nreqmr.nreqky(request);
        var instances = nreqmt.nreqky(session, nreqms.nreqky(DraroTec.ManagementEndpoint.Module.Helper.CimManager.MANAGEMENT_NAMESPACE, nreqmn.nreqky(request)), query);
        var instance = System.Linq.Enumerable.FirstOrDefault<Microsoft.Management.Infrastructure.CimInstance>(instances);
        if ((object)instance != null)
        {
            // A null property value is turned into an empty string before the comparison, so it
            // never throws here.
            object stateValue = nreqmy.nreqky(nreqmx.nreqky(nreqmw.nreqky(instance), cvevl.oemku(895)));
            string stateText;
            if (stateValue == null)
            {
                stateText = null;
            }
            else
            {
                stateText = nreqln.nreqky(stateValue);
            }
            if (stateText == null)
            {
                stateText = "";
            }
            string state = stateText;
            if (nreqlj.nreqky(state, cvevl.oemku(885)))
            {
                return true;
            }
            return false;
        }
        return false;
    }

    /// <summary>
    /// Decided by the first object the searcher returns. The loop body returns on its first pass
    /// either way, so later objects are never read, and an empty result gives false.
    /// </summary>
    public static bool IsServiceRunningWmi(CytaTro.Server.DraroTec.DraroTecRequest request, string serviceName)
    {
        if (!nreqmf.nreqky(nreqme.nreqky()))
            throw nreqmg.nreqky();
        var query = nreqms.nreqky(ServiceQuery, EscapeWql(serviceName));
        using System.Management.ManagementObjectSearcher searcher = nreqmh.nreqky(request, query, cvevl.oemku(877));
        using System.Management.ManagementObjectCollection services = nreqmi.nreqky(searcher);
        System.Management.ManagementObjectCollection.ManagementObjectEnumerator enumerator = nreqmj.nreqky(services);
        try
        {
            while (nreqmp.nreqky(enumerator))
            {
                System.Management.ManagementObject service = (System.Management.ManagementObject)nreqmk.nreqky(enumerator);
                object stateValue = nreqmm.nreqky(service, cvevl.oemku(860));
                string stateText;
                if (stateValue == null)
                {
                    stateText = null;
                }
                else
                {
                    stateText = nreqln.nreqky(stateValue);
                }
                if (stateText == null)
                {
                    stateText = "";
                }
                string state = stateText;
                if (nreqlj.nreqky(state, cvevl.oemku(850)))
                {
                    return true;
                }
                return false;
            }
        }
        finally
        {
            // Only the enumerator is disposed here. The searcher and the collection are disposed
            // by their using declarations when the method exits, including through the early
            // returns.
            if ((object)enumerator != null)
                nreqmq.nreqky(enumerator);
        }
        return false;
    }

    /// <summary>
    /// Runs a query built around the escaped service name and returns one name per object found, in
    /// result order. A null property adds an empty string instead of being skipped, so the count
    /// matches the result count.
    /// </summary>
    public static System.Collections.Generic.List<string> GetDependentServicesWmi(CytaTro.Server.DraroTec.DraroTecRequest request, string serviceName)
    {
        if (!nreqmf.nreqky(nreqme.nreqky()))
            throw nreqmg.nreqky();
        var list = nreqpa.nreqky();
        var query = nreqlz.nreqky(cvevl.oemku(842), EscapeWql(serviceName), cvevl.oemku(801));
        using System.Management.ManagementObjectSearcher searcher = nreqmh.nreqky(request, query, cvevl.oemku(1002));
        using System.Management.ManagementObjectCollection services = nreqmi.nreqky(searcher);
        System.Management.ManagementObjectCollection.ManagementObjectEnumerator enumerator = nreqmj.nreqky(services);
        try
        {
            while (nreqmp.nreqky(enumerator))
            {
                System.Management.ManagementObject service = (System.Management.ManagementObject)nreqmk.nreqky(enumerator);
                object nameValue = nreqmm.nreqky(service, cvevl.oemku(989));
                string nameText;
                if (nameValue == null)
                {
                    nameText = null;
                }
                else
                {
                    nameText = nreqln.nreqky(nameValue);
                }
                if (nameText == null)
                {
                    nameText = "";
                }
                string dependentName = nameText;
                nreqpb.nreqky(list, dependentName);
            }
        }
        finally
        {
            if ((object)enumerator != null)
                nreqmq.nreqky(enumerator);
        }
        return list;
    }

    /// <summary>
    /// Same as the WMI version, but over a CIM session in the shared namespace. Duplicates and
    /// empty names are kept as they are found.
    /// </summary>
    public static System.Collections.Generic.List<string> GetDependentServicesCim(CytaTro.Server.DraroTec.DraroTecRequest request, string serviceName)
    {
        var list = nreqpa.nreqky();
        var query = nreqlz.nreqky(cvevl.oemku(976), EscapeWql(serviceName), cvevl.oemku(951));
        Microsoft.Management.Infrastructure.CimSession session = nreqmr.nreqky(request);
        var instances = nreqmt.nreqky(session, nreqms.nreqky(DraroTec.ManagementEndpoint.Module.Helper.CimManager.MANAGEMENT_NAMESPACE, nreqmn.nreqky(request)), query);
        System.Collections.Generic.IEnumerator<Microsoft.Management.Infrastructure.CimInstance> enumerator = nreqmu.nreqky(instances);
        try
        {
            while (nreqmz.nreqky(enumerator))
            {
                Microsoft.Management.Infrastructure.CimInstance instance = nreqmv.nreqky(enumerator);
                object nameValue = nreqmy.nreqky(nreqmx.nreqky(nreqmw.nreqky(instance), cvevl.oemku(624)));
                string nameText;
                if (nameValue == null)
                {
                    nameText = null;
                }
                else
                {
                    nameText = nreqln.nreqky(nameValue);
                }
                if (nameText == null)
                {
                    nameText = "";
                }
                string dependentName = nameText;
                nreqpb.nreqky(list, dependentName);
            }
        }
        finally
        {
            if (enumerator != null)
                nreqmq.nreqky(enumerator);
        }
        return list;
    }
}
namespace DraroTec.ManagementEndpoint.Module.WindowsServices
{
    /// <summary>
    /// Turns numeric return codes into the message text used in the executors' error entries.
    /// </summary>
    public class ServiceHelper
    {
        /// <summary>
        /// Returns the message for codes 0 through 24 and a default message for any other code,
        /// each combined with a suffix that carries the code. actionText is used only for code 10;
        /// every other case ignores it.
        /// </summary>
        public static string GetReturnCodeTranslation(uint returnCode, string actionText)
        {
            // Example: for returnCode 7 the result is the code-7 message combined through nreqpd
            // with this suffix. For code 10 with actionText T, nreqlz joins the code-10 message, T
            // and the suffix.
            string suffix = global::nreqlz.nreqky(global::cvevl.oemku(4654), global::nreqpc.nreqky(ref returnCode), global::cvevl.oemku(4431));
            switch (returnCode)
            {
                case 0u:
                    return global::nreqpd.nreqky(global::cvevl.oemku(4604), suffix);
                case 1u:
                    return global::nreqpd.nreqky(global::cvevl.oemku(6005), suffix);
                case 2u:
                    return global::nreqpd.nreqky(global::cvevl.oemku(5987), suffix);
                case 3u:
                    return global::nreqpd.nreqky(global::cvevl.oemku(5969), suffix);
                case 4u:
                    return global::nreqpd.nreqky(global::cvevl.oemku(5946), suffix);
                case 5u:
                    return global::nreqpd.nreqky(global::cvevl.oemku(5922), suffix);
                case 6u:
                    return global::nreqpd.nreqky(global::cvevl.oemku(5890), suffix);
                case 7u:
                    return global::nreqpd.nreqky(global::cvevl.oemku(6135), suffix);
                case 8u:
                    return global::nreqpd.nreqky(global::cvevl.oemku(6111), suffix);
                case 9u:
                    return global::nreqpd.nreqky(global::cvevl.oemku(6095), suffix);
                case 10u:
                    return global::nreqlz.nreqky(global::cvevl.oemku(6076), actionText, suffix);
                case 11u:
                    return global::nreqpd.nreqky(global::cvevl.oemku(6063), suffix);
                case 12u:
                    return global::nreqpd.nreqky(global::cvevl.oemku(6039), suffix);
                case 13u:
                    return global::nreqpd.nreqky(global::cvevl.oemku(5744), suffix);
                case 14u:
                    return global::nreqpd.nreqky(global::cvevl.oemku(5725), suffix);
                case 15u:
                    return global::nreqpd.nreqky(global::cvevl.oemku(5708), suffix);
                case 16u:
                    return global::nreqpd.nreqky(global::cvevl.oemku(5683), suffix);
                case 17u:
                    return global::nreqpd.nreqky(global::cvevl.oemku(5663), suffix);
                case 18u:
                    return global::nreqpd.nreqky(global::cvevl.oemku(5633), suffix);
                case 19u:
                    return global::nreqpd.nreqky(global::cvevl.oemku(5866), suffix);
                case 20u:
                    return global::nreqpd.nreqky(global::cvevl.oemku(5840), suffix);
                case 21u:
                    return global::nreqpd.nreqky(global::cvevl.oemku(5830), suffix);
                case 22u:
                    return global::nreqpd.nreqky(global::cvevl.oemku(5795), suffix);
                case 23u:
                    return global::nreqpd.nreqky(global::cvevl.oemku(5762), suffix);
                case 24u:
                    return global::nreqpd.nreqky(global::cvevl.oemku(5482), suffix);
                // Every code above 24 gets this same message, so only the suffix, which carries
                // the code, tells them apart.
                default:
                    return global::nreqpd.nreqky(global::cvevl.oemku(5459), suffix);
            }
        }
    }
}
