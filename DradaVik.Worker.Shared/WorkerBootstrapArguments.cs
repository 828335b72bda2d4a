namespace DradaVik.Worker.Shared;

/// <summary>
/// The command line a parent starts a worker with: <c>--send-pipe HANDLE --receive-pipe HANDLE</c>,
/// each handle as AnonymousPipeServerStream.GetClientHandleAsString gives it. The worker sends on the
/// first and receives on the second.
/// </summary>
public readonly struct WorkerBootstrapArguments
{
    private const string SendPipeOption = "--send-pipe";
    private const string ReceivePipeOption = "--receive-pipe";

    public WorkerBootstrapArguments(string sendPipeHandle, string receivePipeHandle)
    {
        SendPipeHandle = sendPipeHandle;
        ReceivePipeHandle = receivePipeHandle;
    }

    public string SendPipeHandle { get; }

    public string ReceivePipeHandle { get; }

    /// <summary>
    /// The arguments in the order TryParse reads them, for the parent's ProcessStartInfo.
    /// </summary>
    public string[] ToArguments()
    {
        return [SendPipeOption, SendPipeHandle, ReceivePipeOption, ReceivePipeHandle];
    }

    /// <summary>
    /// False unless both options appear once each with a numeric handle and nothing else is given.
    /// </summary>
    public static bool TryParse(string[] args, out WorkerBootstrapArguments result)
    {
        result = default;
        string? send = null;
        string? receive = null;
        if (args is null || args.Length != 4)
        {
            return false;
        }

        for (int index = 0; index < args.Length; index += 2)
        {
            string value = args[index + 1];
            if (!long.TryParse(value, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out _))
            {
                return false;
            }

            switch (args[index])
            {
                case SendPipeOption when send is null:
                    send = value;
                    break;
                case ReceivePipeOption when receive is null:
                    receive = value;
                    break;
                default:
                    return false;
            }
        }

        result = new WorkerBootstrapArguments(send!, receive!);
        return true;
    }
}
