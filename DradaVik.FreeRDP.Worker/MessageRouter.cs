/*
 * Routes messages arriving on the channel to the FreeRDP host and its current session.
 * HandleRequestAsync answers requests with a reply object. Connect and remote display requests
 * read a JSON payload through the channel and throw when it is missing. HandleEventAsync handles
 * input and clipboard events with no reply, drops them all while no session exists, and skips
 * events whose payload deserializes to null. Both methods share one Channel and one Host; the host
 * owns the session's lifetime.
 */
using ValviRex.FreeRDPKit;
using DradaVik.FreeRDP.Shared;
using DradaVik.Worker.Shared;

namespace DradaVik.FreeRDP.Worker;

internal sealed class MessageRouter
{
    private readonly Channel _channel;
    private readonly Host _host;

    public MessageRouter(Channel channel, Host host)
    {
        _channel = channel;
        _host = host;
    }

    /// <summary>
    /// Unknown message types get Empty.Instance instead of an error, so a request that matches no
    /// case still gets a reply object.
    /// </summary>
    public async Task<object?> HandleRequestAsync(ChannelMessage message, CancellationToken cancellationToken)
    {
        switch (message.MessageType)
        {
            // WorkerVersion is null when the assembly name carries no version, because of the
            // null-conditional ToString.
            case WorkerMessageType.Hello:
                return new HelloResponse
                {
                    ProtocolVersion = 3,
                    WorkerProcessId = Environment.ProcessId,
                    WorkerVersion = typeof(Program).Assembly.GetName().Version?.ToString()
                };
            case WorkerMessageType.Connect:
                // A null payload throws; the exception leaves this method instead of becoming a
                // reply value.
                var connectRequest = _channel.DeserializePayload<ConnectRequest>(message.PayloadJson)
                    ?? throw new InvalidOperationException("The FreeRDP connect request payload is missing.");
                // The reply is returned only after the host's connect finishes or the token
                // cancels it.
                await _host.ConnectAsync(connectRequest, cancellationToken).ConfigureAwait(false);
                return Empty.Instance;
            case WorkerMessageType.DisconnectSession:
                _host.DisconnectSession();
                return Empty.Instance;
            case WorkerMessageType.SetRemoteDisplay:
                // The payload is read before the session is checked, so a missing payload throws
                // even when no session exists.
                var displayRequest = _channel.DeserializePayload<RemoteDisplayRequest>(message.PayloadJson)
                    ?? throw new InvalidOperationException("The FreeRDP remote display request payload is missing.");
                return new BooleanResult
                {
                    Result = _host.GetSession()?.SetRemoteDisplay(displayRequest) ?? false
                };
            case WorkerMessageType.ZoomInRemoteDisplay:
                return new BooleanResult
                {
                    Result = _host.GetSession()?.ZoomInRemoteDisplay() ?? false
                };
            case WorkerMessageType.ZoomOutRemoteDisplay:
                return new BooleanResult
                {
                    Result = _host.GetSession()?.ZoomOutRemoteDisplay() ?? false
                };
            default:
                return Empty.Instance;
        }
    }

    /// <summary>
    /// All work runs synchronously and a completed task is returned, except the clipboard cases,
    /// which start background tasks.
    /// </summary>
    public Task HandleEventAsync(ChannelMessage message, CancellationToken cancellationToken)
    {
        // The session is read once, so every case acts on the same instance even if the host
        // changes sessions during the call.
        var session = _host.GetSession();
        if (session is null)
        {
            // With no session every event is dropped, including DisconnectSession.
            return Task.CompletedTask;
        }

        switch (message.MessageType)
        {
            case WorkerMessageType.DisconnectSession:
                _host.DisconnectSession();
                break;
            case WorkerMessageType.KeyDown:
                var keyDown = _channel.DeserializePayload<KeyboardInput>(message.PayloadJson);
                if (keyDown is not null)
                {
                    session.SendKeyDown(keyDown.VirtualKey, keyDown.Characters);
                }

                break;
            case WorkerMessageType.KeyUp:
                var keyUp = _channel.DeserializePayload<KeyboardInput>(message.PayloadJson);
                if (keyUp is not null)
                {
                    session.SendKeyUp(keyUp.VirtualKey, keyUp.Characters);
                }

                break;
            case WorkerMessageType.ScanCodeDown:
                var scanCodeDown = _channel.DeserializePayload<ScanCodeInput>(message.PayloadJson);
                if (scanCodeDown is not null)
                {
                    session.SendScanCodeDown(scanCodeDown.ScanCode, scanCodeDown.IsExtended, scanCodeDown.IsRepeat);
                }

                break;
            // Unlike ScanCodeDown, the release passes no repeat flag.
            case WorkerMessageType.ScanCodeUp:
                var scanCodeUp = _channel.DeserializePayload<ScanCodeInput>(message.PayloadJson);
                if (scanCodeUp is not null)
                {
                    session.SendScanCodeUp(scanCodeUp.ScanCode, scanCodeUp.IsExtended);
                }

                break;
            case WorkerMessageType.UnicodeText:
                // Unicode text reuses the clipboard text payload type; null or empty text sends
                // nothing.
                var unicode = _channel.DeserializePayload<ClipboardTextData>(message.PayloadJson);
                if (unicode is not null && !string.IsNullOrEmpty(unicode.Text))
                {
                    session.SendUnicodeText(unicode.Text);
                }

                break;
            case WorkerMessageType.ModifierKeys:
                var modifiers = _channel.DeserializePayload<ModifierKeysInput>(message.PayloadJson);
                if (modifiers is not null)
                {
                    session.SendModifierKeys(modifiers.ModifierFlags);
                }

                break;
            case WorkerMessageType.MouseMove:
                var move = _channel.DeserializePayload<MouseMove>(message.PayloadJson);
                if (move is not null)
                {
                    session.SendMouseMove(move.X, move.Y);
                }

                break;
            case WorkerMessageType.MouseButtonDown:
                var down = _channel.DeserializePayload<MouseButtonInput>(message.PayloadJson);
                if (down is not null)
                {
                    // The button number is cast straight to FRDPMouseButton, so the sender's
                    // numbering must match that enum's values.
                    session.SendMouseButtonDown(down.X, down.Y, (FRDPMouseButton)down.Button);
                }

                break;
            case WorkerMessageType.MouseButtonUp:
                var up = _channel.DeserializePayload<MouseButtonInput>(message.PayloadJson);
                if (up is not null)
                {
                    session.SendMouseButtonUp(up.X, up.Y, (FRDPMouseButton)up.Button);
                }

                break;
            case WorkerMessageType.MouseScroll:
                var scroll = _channel.DeserializePayload<MouseScrollInput>(message.PayloadJson);
                if (scroll is not null)
                {
                    session.SendMouseScroll(scroll.X, scroll.Y, scroll.DeltaX, scroll.DeltaY, scroll.Precise);
                }

                break;
            case WorkerMessageType.ClipboardTextChanged:
                var clipboardText = _channel.DeserializePayload<ClipboardTextData>(message.PayloadJson);
                if (clipboardText is not null)
                {
                    // Sending runs on the thread pool so this method does not wait for the
                    // transfer. The token only stops the task if it is cancelled before the task
                    // starts, and any exception stays in the discarded task.
                    _ = Task.Run(() => session.SendClipboardText(clipboardText.Text), cancellationToken);
                }

                break;
            case WorkerMessageType.ClipboardBitmapChanged:
                var clipboardBitmap = _channel.DeserializePayload<ClipboardBitmapData>(message.PayloadJson);
                if (clipboardBitmap is not null)
                {
                    _ = Task.Run(() => session.SendClipboardBitmap(clipboardBitmap.ImageData), cancellationToken);
                }

                break;
        }

        return Task.CompletedTask;
    }
}
