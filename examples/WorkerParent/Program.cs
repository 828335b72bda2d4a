namespace WorkerParent;

/// <summary>
/// Usage: WorkerParent freerdp|vnc [options]. The first argument picks the worker; the rest go to that
/// worker's driver.
/// </summary>
internal static class Program
{
    public static async Task<int> Main(string[] args)
    {
        switch (args.FirstOrDefault())
        {
            case "freerdp":
                return await FreeRdpDemo.RunAsync(args[1..]).ConfigureAwait(false);
            case "vnc":
                return await VncDemo.RunAsync(args[1..]).ConfigureAwait(false);
            default:
                Console.Error.WriteLine("Usage: WorkerParent freerdp|vnc [options]");
                return 2;
        }
    }
}
