/*
 * Builds a SessionState snapshot from a live connection. It copies capability flags, screens, file
 * transfers and any remote file drag into shared DTOs, casting enums to int. Session calls it on
 * every state change, so each call reads the connection afresh and materialises new arrays, and
 * the snapshot does not track later changes to the connection.
 */
using System.Linq;
using ValviRex.RoyalVNCKit;
using DradaVik.VNC.Shared;

namespace DradaVik.VNC.Worker;

internal sealed class SessionStateMapper : ISessionStateMapper
{
    /// <summary>
    /// Only these depths are offered; each one is kept only if the connection says it can be set,
    /// and the listed order is preserved.
    /// </summary>
    private static readonly ColorDepth[] SupportedColorDepthCandidates =
    [
        ColorDepth.BitsPerPixel6,
        ColorDepth.BitsPerPixel8,
        ColorDepth.BitsPerPixel16,
        ColorDepth.BitsPerPixel24,
    ];

    public SessionState Build(
        VncConnection connection,
        bool isAppleRemoteDesktopSession)
    {
        // Remains null when no remote file drag is in progress.
        RemoteFileDrag? currentRemoteFileDrag = null;
        var remoteFileDrag = connection.CurrentRemoteFileDrag;
        if (remoteFileDrag is not null)
        {
            currentRemoteFileDrag = new RemoteFileDrag
            {
                Identifier = remoteFileDrag.Identifier,
                FileUrls = remoteFileDrag.FileUrls,
            };
        }

        return new SessionState
        {
            Status = (int)connection.Status,
            ColorDepth = (int)connection.ColorDepth,
            SupportedColorDepths = SupportedColorDepthCandidates
                .Where(connection.CanSetColorDepth)
                .Select(static colorDepth => (int)colorDepth)
                .ToArray(),
            CanSelectScreen = connection.CanSelectScreen,
            CanCycleScreens = connection.CanCycleScreens,
            Screens = connection.Screens
                .Select(static screen => new ScreenInfo
                {
                    Id = screen.Id,
                    X = screen.X,
                    Y = screen.Y,
                    Width = screen.Width,
                    Height = screen.Height,
                    ScaleFactor = screen.ScaleFactor,
                    IsSelected = screen.IsSelected,
                })
                .ToArray(),
            SelectedScreenId = connection.SelectedScreen?.Id,
            SupportsDynamicResolution = connection.SupportsDynamicResolution,
            IsDynamicResolutionEnabled = connection.IsDynamicResolutionEnabled,
            CanSetResolution = connection.CanSetResolution,
            CanDropFilesToRemote = connection.CanDropFilesToRemote,
            CanDropFilesFromRemote = connection.CanDropFilesFromRemote,
            IsAppleRemoteDesktopSession = isAppleRemoteDesktopSession,
            FileTransfers = connection.FileTransfers
                .Select(static transfer => new FileTransferInfo
                {
                    Identifier = transfer.Identifier,
                    DisplayName = transfer.DisplayName,
                    Direction = (int)transfer.Direction,
                    Status = (int)transfer.Status,
                    Progress = transfer.Progress,
                    TotalBytes = transfer.TotalBytes,
                    TransferredBytes = transfer.TransferredBytes,
                    CanCancel = transfer.CanCancel,
                    FailureReason = transfer.FailureReason,
                    LocalPath = transfer.LocalPath,
                    RemotePath = transfer.RemotePath,
                    IsDirectory = transfer.IsDirectory,
                    CompletedItemCount = transfer.CompletedItemCount,
                    TotalItemCount = transfer.TotalItemCount,
                })
                .ToArray(),
            CurrentRemoteFileDrag = currentRemoteFileDrag,
            CanToggleAppleCurtainMode = connection.CanToggleAppleCurtainMode,
            IsAppleCurtainModeEnabled = connection.IsAppleCurtainModeEnabled,
            CanSendAppleMissionControlCommand = connection.CanSendAppleMissionControlCommand,
            CanSendAppleFrontApplicationWindowsCommand = connection.CanSendAppleFrontApplicationWindowsCommand,
            CanSendAppleShowDesktopCommand = connection.CanSendAppleShowDesktopCommand,
            CanSendAppleLaunchpadCommand = connection.CanSendAppleLaunchpadCommand,
        };
    }
}
