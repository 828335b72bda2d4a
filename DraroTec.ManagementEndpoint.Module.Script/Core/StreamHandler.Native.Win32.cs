using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Principal;
using Windows.Win32;
using Windows.Win32.Foundation;
using Windows.Win32.Security;
using Windows.Win32.Storage.FileSystem;
using Microsoft.Win32.SafeHandles;

namespace DraroTec.ManagementEndpoint.Module.Script.Core;

internal sealed partial class StreamHandlerWin32 : StreamHandler
{
    private SafeFileHandle streamHandle = null!;

    private string? sessionDir;

    /// <summary>
    /// Creates the session folder and its data and temp subfolders, then hands back the environment
    /// block that points the script at them. The handle is kept so later operations and
    /// CloseSession run through it.
    /// </summary>
    public override StreamHandle Setup(SafeFileHandle ptyHandle)
    {
        streamHandle = ptyHandle;
        Dictionary<string, string> perms = GetPtySessionPermissions(ptyHandle);
        // The folder name ends in a fresh GUID, so each call gets a new session folder under the
        // owner's SID folder, never a reused one.
        sessionDir = GetDirectory(GetEffectivePtySessionDir(ptyHandle));

        string appData = Path.Combine(sessionDir, "", "data");

        string tempRoot = Path.Combine(sessionDir, "", "");
        string tempDir = Path.Combine(tempRoot, "script");

        // Both folders are created inside the handle operation rather than directly;
        // CreateDirectory on an existing folder does not fail.
        DoHandleStreamOperation(ptyHandle, () =>
        {
            Directory.CreateDirectory(appData);
            Directory.CreateDirectory(tempDir);
        });

        // perms.Add throws on a duplicate key, so this step fails if the permission dictionary
        // already holds any of these names.
        perms.Add("RUNSPACE_CLIENT_SCOPE", sessionDir);
        perms.Add("XDG_DATA_HOME", appData);
        perms.Add("XDG_CACHE_HOME", tempRoot);
        perms.Add("TEMP", tempDir);
        perms.Add("TMP", tempDir);

        return GetStreamHandle(perms, sessionDir, tempDir);
    }

    public override void DoHandleStreamOperation(Action operation)
    {
        DoHandleStreamOperation(streamHandle, operation);
    }

    /// <summary>
    /// Does nothing when Setup never ran. Any failure during the recursive delete is swallowed, so
    /// closing never throws and a partly deleted folder may remain.
    /// </summary>
    public override void CloseSession()
    {
        if (sessionDir == null)
        {
            return;
        }

        try
        {
            DoHandleStreamOperation(streamHandle, () =>
            {
                Directory.Delete(sessionDir, true);
            });
        }
        catch (Exception)
        {
        }
    }

    internal static string GetWin32RootDirs()
    {
        string appData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        return Path.Combine(appData, "DraroTec", "ManagementEndpoint");
    }

    internal static string GetDirectory(SecurityIdentifier sid)
    {
        string userRoot = GetWin32RootDirs();
        string userId = GetSidString(sid);

        return Path.Combine(userRoot, userId);
    }

    /// <summary>
    /// Returns "ownerSid\guid" relative to the root, where the owner is the process identity, not
    /// the given sid. The equality flag tells AppendAclToDirectory whether the target user is that
    /// owner.
    /// </summary>
    private static string GetSidString(SecurityIdentifier sid)
    {
        using WindowsIdentity? identity = WindowsIdentity.GetCurrent();
        SecurityIdentifier owner = identity.Owner ?? throw new InvalidOperationException("Could not get current user identifier owner");

        string ownerSidStr = owner.ToString();
        SafeNativeHandle ownerToken = NativeHelpers.GetUserToken(ownerSidStr);
        try
        {
            Guid uuid = Guid.NewGuid();
            string dirName = uuid.ToString("D");
            // The session folder is created first, so its ACL goes on the folder itself.
            string dirPath = Directory.CreateDirectory(Path.Combine(GetWin32RootDirs(), ownerSidStr, dirName)).FullName;
            NativeHelpers.AppendAclToDirectory(ownerToken, dirPath, owner.Equals(sid));

            return Path.Combine(ownerSidStr, dirName);
        }
        finally
        {
            // The token is disposed on every path, including when applying the ACL throws.
            if (ownerToken != null)
            {
                ownerToken.Dispose();
            }
        }
    }

    private static SafeNativeHandle OpenWin32StreamHandle(string handlePath)
    {
        try
        {
            return NativeHelpers.OpenFileHandle(handlePath);
        }
        catch (Exception e) when (e is IOException || e is UnauthorizedAccessException or Win32Exception)
        {
            throw new InvalidOperationException($"Failed to open Win32 handle for '{handlePath}': {NativeHelpers.GetErrorMessage(e)}. For named pipes {GetWin32RootDirs()} must " +
                "have read/write access to allow connections to this endpoint.", e);
        }
    }
}

internal sealed partial class StreamHandlerNative : StreamHandler
{
    private const int DuplicateCloseSource = 1;

    private SafeFileHandle streamHandle = null!;

    private HANDLE remoteHandle;

    public override void DoHandleStreamOperation(Action operation)
    {
        DoHandleStreamOperation(streamHandle, operation);
    }

    public override void CloseSession()
    {
        // Closes the duplicated handle once and then resets it to default, so a second
        // CloseSession is a no-op.
        if (!remoteHandle.IsNull)
        {
            NativeHelpers.CloseRemoteHandle(new HANDLE(streamHandle.DangerousGetHandle()), remoteHandle);
            remoteHandle = default;
        }
    }
}
