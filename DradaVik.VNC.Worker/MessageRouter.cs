/*
 * Dispatches messages read from the channel to the VNC host and its current session. Requests go
 * through HandleRequestAsync and get a reply object back: a HelloResponse, Empty.Instance, or a
 * BooleanResult that is false whenever the host has no session. Events go through
 * HandleEventAsync, which forwards input, clipboard and screen commands to the session, sends no
 * reply, and drops every event while there is no session. Both read payloads with the channel's
 * DeserializePayload and keep no state besides the channel and host passed to the constructor.
 */
namespace DradaVik.VNC.Worker;

using System.Threading;
using System.Threading.Tasks;
using ValviRex.RoyalVNCKit;
using DradaVik.Worker.Shared;
using DradaVik.VNC.Shared;

internal sealed class MessageRouter
{
	private readonly DradaVik.VNC.Shared.Channel _channel;

	private readonly Host _host;

	public MessageRouter(DradaVik.VNC.Shared.Channel channel, Host host)
	{
		_channel = channel;
		_host = host;
	}

	/// <summary>
	/// Answers one request with the returned object. Every path either returns a value or throws,
	/// and a message type not listed here gets Empty.Instance rather than an error.
	/// </summary>
	public async Task<object> HandleRequestAsync(ChannelMessage message, CancellationToken cancellationToken)
	{
		switch (message.MessageType)
		{
			case WorkerMessageType.Hello:
				// WorkerVersion is null when the assembly carries no version.
				return new HelloResponse
				{
					ProtocolVersion = 4,
					WorkerProcessId = Environment.ProcessId,
					WorkerVersion = typeof(Program).Assembly.GetName().Version?.ToString()
				};

			case WorkerMessageType.Connect:
				{
				// A missing payload throws here instead of connecting with defaults.
				ConnectOptions options = _channel.DeserializePayload<ConnectOptions>(message.PayloadJson) ?? throw new InvalidOperationException("The VNC connect options payload is missing.");
				// The reply is only produced after the host's connect finishes, so a failure there
				// propagates out of this method instead of returning Empty.
				await _host.ConnectAsync(options, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
				return Empty.Instance;
			}

			case WorkerMessageType.Disconnect:
				// A Disconnect request goes through the host, whereas a Disconnect event calls
				// Disconnect on the session itself.
				_host.DisconnectSession();
				return Empty.Instance;

			case WorkerMessageType.AppleCurtainEnable:
				{
				// With no payload, or a payload without a message, curtain mode is requested with
				// an empty string.
				CurtainMode curtainMode = _channel.DeserializePayload<CurtainMode>(message.PayloadJson);
				return new BooleanResult
				{
					Result = _host.GetSession()?.EnableAppleCurtainMode(curtainMode?.Message ?? string.Empty) ?? false
				};
			}

			case WorkerMessageType.AppleCurtainDisable:
				return new BooleanResult
				{
					Result = _host.GetSession()?.DisableAppleCurtainMode() ?? false
				};

			case WorkerMessageType.DynamicResolutionSet:
				{
				// A missing payload becomes a request to disable dynamic resolution.
				DynamicResolutionMode dynamicResolutionMode = _channel.DeserializePayload<DynamicResolutionMode>(message.PayloadJson);
				return new BooleanResult
				{
					Result = _host.GetSession()?.SetDynamicResolutionEnabled(dynamicResolutionMode?.Enabled ?? false) ?? false
				};
			}

			case WorkerMessageType.ResolutionSet:
				{
				// Unlike dynamic resolution, a missing payload here throws instead of falling back
				// to a default.
				ResolutionRequest resolutionRequest = _channel.DeserializePayload<ResolutionRequest>(message.PayloadJson) ?? throw new InvalidOperationException("The dynamic resolution request payload is missing.");
				return new BooleanResult
				{
					Result = _host.GetSession()?.SetResolution(resolutionRequest.WidthInPixels, resolutionRequest.HeightInPixels, resolutionRequest.ScaleFactor) ?? false
				};
			}

			case WorkerMessageType.FileTransferCancel:
				{
				FileTransferIdentifier fileTransferIdentifier = _channel.DeserializePayload<FileTransferIdentifier>(message.PayloadJson);
				return new BooleanResult
				{
					Result = _host.GetSession()?.CancelFileTransfer(fileTransferIdentifier.Identifier) ?? false
				};
			}

			case WorkerMessageType.FileDragToRemoteBegin:
				{
				BeginFileDrag beginFileDrag = _channel.DeserializePayload<BeginFileDrag>(message.PayloadJson);
				return new BooleanResult
				{
					Result = _host.GetSession()?.BeginFileDragToRemote(beginFileDrag.LocalFilePaths) ?? false
				};
			}

			case WorkerMessageType.FileDragToRemoteCancel:
				return new BooleanResult
				{
					Result = _host.GetSession()?.CancelFileDragToRemote() ?? false
				};

			case WorkerMessageType.RemoteFileDragCancel:
				{
				RemoteFileDragIdentifier remoteFileDragIdentifier = _channel.DeserializePayload<RemoteFileDragIdentifier>(message.PayloadJson);
				return new BooleanResult
				{
					Result = _host.GetSession()?.CancelRemoteFileDrag(remoteFileDragIdentifier.Identifier) ?? false
				};
			}

			default:
				return Empty.Instance;
		}
	}

	/// <summary>
	/// Handles one event that gets no reply. It always returns a completed task, and clipboard
	/// notifications are handed to the thread pool instead of being awaited.
	/// </summary>
	public Task HandleEventAsync(ChannelMessage message, CancellationToken cancellationToken)
	{
		// The session is read once. With no session, the event is dropped without its payload
		// being deserialized.
		Session session = _host.GetSession();
		if (session == null)
		{
			return Task.CompletedTask;
		}

		switch (message.MessageType)
		{
			case WorkerMessageType.Disconnect:
				session.Disconnect();
				break;
			case WorkerMessageType.ClipboardChanged:
				// The notification is queued on the thread pool and not awaited. The token only
				// stops it from starting if it is already cancelled when Task.Run is called.
				_ = Task.Run(() => session.NotifyLocalClipboardChanged(), cancellationToken);
				break;
			case WorkerMessageType.ClipboardTextChanged:
				{
					ClipboardTextSnapshot clipboardTextSnapshot = _channel.DeserializePayload<ClipboardTextSnapshot>(message.PayloadJson);
					// A null snapshot is ignored, so no notification is queued either.
					if (clipboardTextSnapshot != null)
					{
						// The text is stored before the notification is queued, so the queued work
						// starts only after this update.
						session.UpdateLocalClipboardText(clipboardTextSnapshot);
						_ = Task.Run(() => session.NotifyLocalClipboardChanged(), cancellationToken);
					}
					break;
				}
			case WorkerMessageType.KeyDown:
				{
				KeySymbolInput keyDownInput = _channel.DeserializePayload<KeySymbolInput>(message.PayloadJson);
				// The key symbol is converted through int before becoming a KeySymbol, so
				// values at or above 2^31 keep their bit pattern. For example, 0x80000000
				// becomes int.MinValue.
				session.SendKeyDown((KeySymbol)(int)keyDownInput.KeySymbol);
				break;
			}
			case WorkerMessageType.KeyUp:
				{
				KeySymbolInput keySymbolInput = _channel.DeserializePayload<KeySymbolInput>(message.PayloadJson);
				// Uses the same int conversion as KeyDown.
				session.SendKeyUp((KeySymbol)(int)keySymbolInput.KeySymbol);
				break;
			}
			case WorkerMessageType.MouseMove:
				{
				MouseMove mouseMove = _channel.DeserializePayload<MouseMove>(message.PayloadJson);
				if (mouseMove != null)
				{
					session.SendMouseMove(mouseMove.X, mouseMove.Y);
				}

				break;
			}
			case WorkerMessageType.MouseButtonDown:
				{
				MouseButtonInfo buttonDownInfo = _channel.DeserializePayload<MouseButtonInfo>(message.PayloadJson);
				if (buttonDownInfo != null)
				{
					// Button is cast directly to MouseButton, so the numbers sent must match that
					// enum's values.
					session.SendMouseButtonDown(buttonDownInfo.X, buttonDownInfo.Y, (MouseButton)buttonDownInfo.Button);
				}

				break;
			}
			case WorkerMessageType.MouseButtonUp:
				{
				MouseButtonInfo mouseButtonInfo = _channel.DeserializePayload<MouseButtonInfo>(message.PayloadJson);
				if (mouseButtonInfo != null)
				{
					session.SendMouseButtonUp(mouseButtonInfo.X, mouseButtonInfo.Y, (MouseButton)mouseButtonInfo.Button);
				}

				break;
			}
			case WorkerMessageType.MouseScroll:
				{
				MouseScroll mouseScroll = _channel.DeserializePayload<MouseScroll>(message.PayloadJson);
				if (mouseScroll != null)
				{
					session.SendMouseScroll(mouseScroll.X, mouseScroll.Y, mouseScroll.DeltaX, mouseScroll.DeltaY);
				}

				break;
			}
			case WorkerMessageType.SelectAllScreens:
				session.SelectAllScreens();
				break;
			case WorkerMessageType.SelectScreen:
				{
				ScreenSelection screenSelection = _channel.DeserializePayload<ScreenSelection>(message.PayloadJson);
				if (screenSelection != null)
				{
					session.SelectScreen(screenSelection.ScreenId);
				}

				break;
			}
			case WorkerMessageType.SelectNextScreen:
				session.CycleScreens();
				break;
			case WorkerMessageType.AppleMissionControl:
				session.SendAppleMissionControlCommand();
				break;
			case WorkerMessageType.AppleApplicationWindows:
				session.SendAppleFrontApplicationWindowsCommand();
				break;
			case WorkerMessageType.AppleShowDesktop:
				session.SendAppleShowDesktopCommand();
				break;
			case WorkerMessageType.AppleLaunchpad:
				session.SendAppleLaunchpadCommand();
				break;
			case WorkerMessageType.RemoteFileDragDiscard:
				session.DiscardRemoteFileDrag();
				break;
			// These request types have no meaning as events and are ignored here.
			case WorkerMessageType.AppleCurtainEnable:
			case WorkerMessageType.AppleCurtainDisable:
            case WorkerMessageType.FileTransferCancel:
            case WorkerMessageType.FileDragToRemoteBegin:
            case WorkerMessageType.FileDragToRemoteCancel:
            case WorkerMessageType.RemoteFileDragCancel:
            default:
				break;
		}

		return Task.CompletedTask;
	}
}
