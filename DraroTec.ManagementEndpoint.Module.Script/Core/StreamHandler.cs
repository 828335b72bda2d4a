using System.Security.Principal;
using Microsoft.Win32.SafeHandles;

namespace DraroTec.ManagementEndpoint.Module.Script.Core;

internal abstract class StreamHandler
{
    public abstract StreamHandle Setup(SafeFileHandle streamHandle);

    public abstract void DoHandleStreamOperation(Action operation);

    public abstract void CloseSession();

    /// <summary>
    /// Always returns the Win32 handler; no other implementation is chosen here.
    /// </summary>
    public static StreamHandler Create()
    {
        return new StreamHandlerWin32();
    }
}
