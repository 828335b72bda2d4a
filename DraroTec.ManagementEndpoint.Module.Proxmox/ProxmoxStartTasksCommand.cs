/*
 * Waits for a list of Proxmox tasks to finish and writes one result row per task. After the base
 * class reads the connection settings, the command reads the task list, the timeout and the poll
 * interval. It then logs in once and waits on each task in turn, always with the same timeout.
 * Logout runs in a finally block, so it also happens when an exception ends the loop. The exit
 * code is 1 when any task did not complete and 0 otherwise.
 */
using System;
using CytaTro.Server.DraroTec;
using ElviNia;
using ElviNia.Dto;
using DraroTec.ManagementEndpoint.Module;
using DraroTec.ManagementEndpoint.Module.Proxmox;
using static DraroTec.ManagementEndpoint.Module.Proxmox.ProxmoxConnectionManager;

internal class ProxmoxStartTasksCommand : ProxmoxConnectionCommand
{
    private const string TasksArgument = "Tasks";
    private const string TimeoutSecondsArgument = "TimeoutSeconds";
    private const string PollIntervalMsArgument = "PollIntervalMs";
    public override string Name => "Proxmox.StartTasks";
    public ProxmoxStartTasksCommand()
    {
        // Tasks is required and has no default. The other two arguments fall back to 300 seconds
        // and 500 ms.
        Parameters.Add(new("Tasks", "", true, "", true));
        Parameters.Add(new("TimeoutSeconds", "", false, "300", true));
        Parameters.Add(new("PollIntervalMs", "", false, "500", true));
    }
    public override void HandleRequest(DraroTecRequest request, ResponseBuilder response)
    {
        base.HandleRequest(request, response);
        string tasks = string.Empty;
        int timeoutSeconds = 300;
        int pollIntervalMs = 500;
        // A timeout or poll interval that fails to parse, or is 0 or negative, keeps its default.
        foreach (RalteBexModuleCommandArgument parameter in Parameters)
        {
            if (parameter.Name == "Tasks")
            {
                tasks = parameter.GetValue(this.GetArgumentValue(request));
                continue;
            }
            if (parameter.Name == "TimeoutSeconds")
            {
                if (int.TryParse(parameter.GetValue(this.GetArgumentValue(request)), out var seconds) && seconds > 0)
                {
                    timeoutSeconds = seconds;
                }
                continue;
            }
            if (parameter.Name == "PollIntervalMs" && int.TryParse(parameter.GetValue(this.GetArgumentValue(request)), out var milliseconds) && milliseconds > 0)
            {
                pollIntervalMs = milliseconds;
            }
        }
        // The column order must match the argument order of the AddRow call in the task loop. The
        // last column is filled from request.DestinationHostnames.
        response.AddColumn("Node", "Node", typeof(string), false, false, false);
        response.AddColumn("UPID", "UPID", typeof(string), false, false, false);
        response.AddColumn("Status", "Status", typeof(string), true, false, false);
        response.AddColumn("ExitStatus", "ExitStatus", typeof(string), true, false, false);
        response.AddColumn("Completed", "Completed", typeof(bool), true, false, false);
        response.AddColumn("StartTime", "StartTime", typeof(long), true, false, false);
        response.AddColumn("EndTime", "EndTime", typeof(long), true, false, false);
        response.AddColumn("Type", "Type", typeof(string), true, false, false);
        response.AddColumn("User", "User", typeof(string), true, false, false);
        response.AddColumn("Id", "Id", typeof(string), true, false, false);
        response.AddColumn("Error", "Error", typeof(string), false, false, false);
        response.AddColumn("CommandId", "CommandId", typeof(string), false, false, false);
        ProxmoxClient proxmoxClient = null;
        int rowCount = 0;
        int failedCount = 0;
        try
        {
            proxmoxClient = ConnectAndLogin(serviceUrlScheme, apiPort, request, ignoreCertificateErrors);
            TimeSpan timeout = TimeSpan.FromSeconds(timeoutSeconds);
            TimeSpan pollInterval = TimeSpan.FromMilliseconds(pollIntervalMs);
            // Tokens are separated by ';'. For "nodeA/X;;UPID:nodeB:Y;", the empty and blank
            // tokens are skipped, leaving two tasks.
            string[] tokens = tasks.Split(';');
            foreach (string taskToken in tokens)
            {
                if (string.IsNullOrWhiteSpace(taskToken))
                {
                    continue;
                }
                string node;
                string upid;
                // Only the first '/' splits a token, so everything after it becomes the UPID.
                int slashIndex = taskToken.IndexOf('/');
                if (slashIndex < 0)
                {
                    upid = taskToken.Trim();
                    node = GetNodeFromUpid(upid);
                    if (string.IsNullOrWhiteSpace(node))
                    {
                        // This is thrown outside the per-task try, so one bad token ends the whole
                        // request. Logout still runs, but no total count or exit code is written.
                        throw new ProxmoxApiException("Task '" + upid + "' is not a UPID or node/UPID.");
                    }
                }
                else
                {
                    node = taskToken.Substring(0, slashIndex).Trim();
                    upid = taskToken.Substring(slashIndex + 1).Trim();
                }
                ProxmoxTaskStatus proxmoxTaskStatus = null;
                string error = "";
                bool completed = false;
                try
                {
                    // The timeout applies to each task separately. Three tasks with the default
                    // 300 s can wait up to 900 s in total.
                    proxmoxTaskStatus = proxmoxClient.WaitTask(node, upid, timeout, pollInterval).GetAwaiter().GetResult();
                    // A task counts as completed when its status says Completed or its exit status
                    // equals "OK" in any case. A null status counts as not completed.
                    completed = proxmoxTaskStatus != null && proxmoxTaskStatus.Completed || (proxmoxTaskStatus?.ExitStatus?.Equals("OK", StringComparison.OrdinalIgnoreCase) ?? false);
                }
                catch (ProxmoxApiException ex)
                {
                    // Only ProxmoxApiException is caught here, so other exceptions end the whole
                    // request. After an API error, one more status fetch tries to fill the row. If
                    // that fetch also fails, its error is ignored and the status columns stay
                    // blank, while completed stays false.
                    error = ex.ToString();
                    try
                    {
                        proxmoxTaskStatus = proxmoxClient.GetTaskStatusAsync(node, upid).GetAwaiter().GetResult();
                    }
                    catch
                    {
                    }
                }
                if (!completed)
                {
                    failedCount++;
                }
                // Status fields that are missing become "" or 0, so every task gets a full row.
                response.AddRow(node, upid, proxmoxTaskStatus?.Status ?? "", proxmoxTaskStatus?.ExitStatus ?? "", completed, proxmoxTaskStatus?.StartTime ?? 0L, proxmoxTaskStatus?.EndTime ?? 0L, proxmoxTaskStatus?.Type ?? "", proxmoxTaskStatus?.User ?? "", proxmoxTaskStatus?.Id ?? "", error, request.DestinationHostnames);
                rowCount++;
            }
        }
        finally
        {
            // When ConnectAndLogin itself threw, Logout receives null.
            ProxmoxConnectionManager.Logout(proxmoxClient);
        }
        response.SetTotalCount(rowCount);
        response.Write((failedCount != 0) ? 1 : 0);
    }
    /// <summary>
    /// Returns the text between "UPID:" and the next ':', or null. For example, "UPID:node1:abc"
    /// gives "node1". The search for ':' starts at index 5, right after the prefix. A result of -1
    /// means there is no second colon, and 5 means the node is empty, as in "UPID::x". Both return
    /// null.
    /// </summary>
    private static string? GetNodeFromUpid(string upid)
    {
        if (string.IsNullOrWhiteSpace(upid))
        {
            return null;
        }
        if (!upid.StartsWith("UPID:", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }
        int separatorIndex = upid.IndexOf(':', 5);
        if (separatorIndex <= 5)
        {
            return null;
        }
        return upid.Substring(5, separatorIndex - 5);
    }
}
