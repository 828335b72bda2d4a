using System.Collections.ObjectModel;
using System.Globalization;
using System.Management.Automation;
using System.Management.Automation.Host;
using System.Security;
using System.Text;
using ValviRex.Ansi;
using ValviRex.Ansi.Extensions;

namespace DraroTec.ManagementEndpoint.Module.Script.Core
{
    /// <summary>
    /// Host for the endpoint's runspaces. Culture is captured from the creating thread at
    /// construction, and nested prompts are not supported.
    /// </summary>
    internal class RoyalPwshEndpointHost : PSHost
    {
        private readonly RoyalPwshEndpoint _endpoint;
        private readonly RoyalPwshEndpointUserInterface _ui;
        private readonly CultureInfo _originalCultureInfo = System.Threading.Thread.CurrentThread.CurrentCulture;
        private readonly CultureInfo _originalUICultureInfo = System.Threading.Thread.CurrentThread.CurrentUICulture;
        private readonly Guid _hostId = Guid.NewGuid();

        public RoyalPwshEndpointHost(RoyalPwshEndpoint endpoint, int Width, int Height, RichTextColor background, RichTextColor foreground)
        {
            _endpoint = endpoint;
            _ui = new RoyalPwshEndpointUserInterface(Width, Height, background, foreground);
        }

        public override CultureInfo CurrentCulture => _originalCultureInfo;
        public override CultureInfo CurrentUICulture => _originalUICultureInfo;
        public override Guid InstanceId => _hostId;
        public override string Name => "DraroTec.ManagementEndpoint";
        public override PSHostUserInterface UI { get { return _ui; } }
        public override Version Version => new Version(1, 0, 0, 0);

        public override void EnterNestedPrompt() 
        {
            throw new NotImplementedException("EnterNestedPrompt()");
        }

        public override void ExitNestedPrompt()
        {
            throw new NotImplementedException("ExitNestedPrompt()");
        }

        public override void NotifyBeginApplication() { }

        public override void NotifyEndApplication() { }

        /// <summary>
        /// Records the exit request on the endpoint instead of ending the process; the endpoint
        /// reads IsExited and HostExitCode.
        /// </summary>
        public override void SetShouldExit(int exitCode)
        {
            _endpoint.IsExited = true;
            _endpoint.HostExitCode = exitCode;
        }
    }

    /// <summary>
    /// Gathers all host output into an in-memory ANSI transcript. Debug, verbose and progress
    /// output are dropped, and every interactive prompt except ReadLine throws.
    /// </summary>
    internal class RoyalPwshEndpointUserInterface : PSHostUserInterface
    {
        private readonly RoyalPwshEndpointRawUserInterface _rawUI;
        private readonly StringBuilder _transcript = new();
        private readonly RichTextColor _defaultForeground;
        private readonly RichTextColor _defaultBackground;

        public string Transcript => _transcript.ToString();

        public RoyalPwshEndpointUserInterface(int Width, int Height, RichTextColor background, RichTextColor foreground)
        {
            _rawUI = new RoyalPwshEndpointRawUserInterface(Width, Height, background, foreground);
            _defaultForeground = foreground;
            _defaultBackground = background;
        }

        public override PSHostRawUserInterface RawUI { get { return _rawUI; } }
        public override Dictionary<string, PSObject> Prompt(string caption, string message, Collection<FieldDescription> choices)
        {
            throw new NotImplementedException("Prompt()");
        }
        public override int PromptForChoice(string caption, string message, Collection<ChoiceDescription> choices, int defaultChoice)
        {
            throw new NotImplementedException("PromptForChoice()");
        }
        public override PSCredential PromptForCredential(string caption, string message, string userName, string targetName)
        {
            throw new NotImplementedException("PromptForCredential()");
        }

        public override PSCredential PromptForCredential(string caption, string message, string userName, string targetName, PSCredentialTypes allowedCredentialTypes, PSCredentialUIOptions options)
        {
            throw new NotImplementedException("PromptForCredential()");
        }
        /// <summary>
        /// Reads from the server process console, not from the remote client; the result is null at
        /// end of input despite the non-null assertion.
        /// </summary>
        public override string ReadLine()
        {
            return Console.ReadLine()!;
        }
        public override System.Security.SecureString ReadLineAsSecureString()
        {
            throw new NotImplementedException("ReadLineAsSecureString()");
        }
        /// <summary>
        /// Plain writes use the default colours and are rendered at the virtual buffer width, so
        /// the line wrapping follows BufferSize.Width at the time of writing.
        /// </summary>
        public override void Write(string value)
        {
            AnsiDecoratedString coloredValue = RichAnsi.Decorate(value, _defaultForeground.ToAnsiColor(), _defaultBackground.ToAnsiColor());

            _transcript.Append(coloredValue.ToString(_rawUI.BufferSize.Width));
        }
        /// <summary>
        /// The explicit colours are passed together with the defaults, so the rendered string can
        /// fall back to the default pair.
        /// </summary>
        public override void Write(ConsoleColor foregroundColor, ConsoleColor backgroundColor, string value)
        {
            RichTextColorString coloredValue = new RichTextColorString(value, foregroundColor.ToRichTextColor(), backgroundColor.ToRichTextColor(), _defaultForeground, _defaultBackground);
            _transcript.Append(coloredValue.ToString());
        }
        public override void WriteDebugLine(string message)
        {
        }
        /// <summary>
        /// Error lines get bright magenta with the default colour as the second colour, and always
        /// end with a line break.
        /// </summary>
        public override void WriteErrorLine(string value)
        {
            RichTextColorString coloredValue = new RichTextColorString(value, RichTextColor.BrightMagenta, _defaultForeground);
            _transcript.AppendLine(coloredValue.ToString());
        }
        public override void WriteLine()
        {
            // An empty coloured string still goes through RichTextColorString, so a blank line is
            // recorded with the same formatting as the others.
            _transcript.AppendLine(new RichTextColorString(null).ToString());
        }
        public override void WriteLine(string value)
        {
            AnsiDecoratedString coloredValue = RichAnsi.Decorate(value, _defaultForeground.ToAnsiColor(), _defaultBackground.ToAnsiColor());

            _transcript.AppendLine(coloredValue.ToString(_rawUI.BufferSize.Width));
        }
        public override void WriteLine(ConsoleColor foregroundColor, ConsoleColor backgroundColor, string value)
        {
            RichTextColorString coloredValue = new RichTextColorString(value, foregroundColor.ToRichTextColor(), backgroundColor.ToRichTextColor(), _defaultForeground, _defaultBackground);
            _transcript.AppendLine(coloredValue.ToString());
        }

        public override void WriteProgress(long sourceId, ProgressRecord record)
        {
        }
        public override void WriteVerboseLine(string message)
        {
        }
        /// <summary>
        /// The "WARNING: " prefix is added here, because the host receives the message without it.
        /// </summary>
        public override void WriteWarningLine(string message)
        {
            RichTextColorString coloredValue = new RichTextColorString("WARNING: " + message, RichTextColor.BrightWhite, _defaultForeground);
            _transcript.AppendLine(coloredValue.ToString());
        }
    }

    /// <summary>
    /// Backs the raw UI with a VirtualConsole sized by the caller, so size and colour queries never
    /// touch the real console. Cursor and buffer-cell access throw.
    /// </summary>
    internal class RoyalPwshEndpointRawUserInterface : PSHostRawUserInterface
    {
        private readonly VirtualConsole _console;

        public RoyalPwshEndpointRawUserInterface(int Width, int Height, RichTextColor background, RichTextColor foreground)
        {
            _console = new VirtualConsole(Width, Height, background.ToConsoleColor(), foreground.ToConsoleColor());
        }
        public override ConsoleColor ForegroundColor
        {
            get
            {
                return _console.ForegroundColor;
            }
            set
            {
                _console.ForegroundColor = value;
            }
        }
        public override ConsoleColor BackgroundColor
        {
            get
            {
                return _console.BackgroundColor;
            }
            set
            {
                _console.BackgroundColor = value;
            }
        }
        public override Coordinates CursorPosition
        {
            get
            {
                throw new NotImplementedException("CursorPosition");
            }
            set
            {
                throw new NotImplementedException("CursorPosition");
            }
        }
        public override int CursorSize { get => _console.CursorSize; set => _console.CursorSize = value; }
        public override Size BufferSize { get => new Size(_console.BufferWidth, _console.BufferHeight); set => _console.SetBufferSize(value.Width, value.Height); }
        public override Size WindowSize
        {
            get { return new Size(_console.WindowWidth, _console.WindowHeight); }
            set
            {
                _console.SetWindowSize(value.Width, value.Height);
            }
        }
        public override string WindowTitle { get => _console.Title; set => _console.Title = value; }
        public override bool KeyAvailable { get => _console.KeyAvailable; }
        /// <summary>
        /// The physical maximum and the logical maximum report the same largest size, because there
        /// is no real window behind them.
        /// </summary>
        public override Size MaxPhysicalWindowSize { get { return new Size(_console.LargestWindowWidth, _console.LargestWindowHeight); } }
        public override Size MaxWindowSize { get { return new Size(_console.LargestWindowWidth, _console.LargestWindowHeight); } }
        public override Coordinates WindowPosition
        {
            get
            {
                return new Coordinates(_console.WindowLeft, _console.WindowTop);
            }
            set
            {
                _console.SetWindowPosition(value.X, value.Y);
            }
        }


        public override void FlushInputBuffer()
        {
        }
        public override BufferCell[,] GetBufferContents(Rectangle rectangle)
        {
            throw new NotImplementedException("GetBufferContents()");
        }
        public override KeyInfo ReadKey(ReadKeyOptions options)
        {
            throw new NotImplementedException("ReadKey");
        }
        public override void ScrollBufferContents(Rectangle source, Coordinates destination, Rectangle clip, BufferCell fill)
        {
            throw new NotImplementedException("ScrollBufferContents()");
        }
        public override void SetBufferContents(Coordinates destination, BufferCell[,] contents)
        {
            throw new NotImplementedException("SetBufferContents()");
        }
        public override void SetBufferContents(Rectangle rectangle, BufferCell fill)
        {
            throw new NotImplementedException("SetBufferContents()");
        }
    }
}
