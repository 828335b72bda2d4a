using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;

namespace VNC.Tests;

/// <summary>
/// An X client on the Xvnc display (libX11, which Xvnc's packages bring along), to see from the
/// remote side what the worker did and to change what it sees: the root background and cursor, an
/// input window that records key and button presses, and the CLIPBOARD selection both ways.
/// One instance is used from one thread at a time.
/// </summary>
public sealed unsafe class XDisplay : IDisposable
{
    private const string Library = "libX11.so.6";
    private const int KeyPress = 2;
    private const int ButtonPress = 4;
    private const int SelectionRequest = 30;
    private const int SelectionNotify = 31;
    private const ulong StringAtom = 31;
    private const ulong AtomAtom = 4;

    // X errors would end the test process with the default handler; they are ignored instead.
    private static readonly ErrorHandler IgnoreErrors = (_, _) => 0;

    private readonly nint _display;
    private readonly ulong _root;
    private ulong _window;

    static XDisplay()
    {
        XSetErrorHandler(IgnoreErrors);
    }

    public XDisplay(string displayName)
    {
        _display = XOpenDisplay(displayName);
        if (_display == 0)
        {
            throw new InvalidOperationException($"Cannot open the X display {displayName}.");
        }

        _root = XDefaultRootWindow(_display);
    }

    private delegate int ErrorHandler(nint display, nint errorEvent);

    public void SetRootBackground(uint rgb)
    {
        XSetWindowBackground(_display, _root, rgb);
        XClearWindow(_display, _root);
        XSync(_display, 0);
    }

    /// <summary>Gives the root window the X font cursor of that shape (68 is left_ptr).</summary>
    public void SetRootCursor(uint shape)
    {
        XDefineCursor(_display, _root, XCreateFontCursor(_display, shape));
        XSync(_display, 0);
    }

    /// <summary>Maps a window over the whole screen that takes the focus and reports key and button presses.</summary>
    public void OpenInputWindow()
    {
        _window = XCreateSimpleWindow(_display, _root, 0, 0, 4096, 4096, 0, 0, 0);
        XSelectInput(_display, _window, (1 << 0) | (1 << 2));
        XMapWindow(_display, _window);
        XSync(_display, 0);
        XSetInputFocus(_display, _window, 2, 0);
        XSync(_display, 0);
    }

    /// <summary>The keysym of the next key press in the input window, or null.</summary>
    public ulong? WaitForKeyPress(TimeSpan timeout)
    {
        long* xEvent = stackalloc long[24];
        return WaitForEvent(xEvent, KeyPress, timeout) ? XLookupKeysym(xEvent, 0) : null;
    }

    /// <summary>The button, x and y of the next button press in the input window, or null.</summary>
    public (uint Button, int X, int Y)? WaitForButtonPress(TimeSpan timeout)
    {
        long* xEvent = stackalloc long[24];
        if (!WaitForEvent(xEvent, ButtonPress, timeout))
        {
            return null;
        }

        byte* bytes = (byte*)xEvent;
        return (*(uint*)(bytes + 84), *(int*)(bytes + 64), *(int*)(bytes + 68));
    }

    /// <summary>The CLIPBOARD text as its owner gives it, or null when there is none.</summary>
    public string? ReadClipboard()
    {
        ulong window = XCreateSimpleWindow(_display, _root, 0, 0, 1, 1, 0, 0, 0);
        ulong property = XInternAtom(_display, "VNC_TESTS", 0);
        XConvertSelection(_display, XInternAtom(_display, "CLIPBOARD", 0), StringAtom, property, window, 0);
        XFlush(_display);
        long* xEvent = stackalloc long[24];
        if (!WaitForEvent(xEvent, SelectionNotify, TimeSpan.FromSeconds(5)) || xEvent[7] == 0)
        {
            return null;
        }

        XGetWindowProperty(_display, window, property, 0, 1 << 20, 1, 0, out _, out _, out ulong count, out _, out nint data);
        string text = Encoding.Latin1.GetString((byte*)data, (int)count);
        XFree(data);
        return text;
    }

    /// <summary>Owns CLIPBOARD with the text and serves it until the token is cancelled.</summary>
    public void ServeClipboard(string text, CancellationToken cancellationToken)
    {
        ulong window = XCreateSimpleWindow(_display, _root, 0, 0, 1, 1, 0, 0, 0);
        ulong targets = XInternAtom(_display, "TARGETS", 0);
        ulong utf8 = XInternAtom(_display, "UTF8_STRING", 0);
        XSetSelectionOwner(_display, XInternAtom(_display, "CLIPBOARD", 0), window, 0);
        XFlush(_display);
        byte[] bytes = Encoding.UTF8.GetBytes(text);
        long* request = stackalloc long[24];
        long* reply = stackalloc long[24];
        while (!cancellationToken.IsCancellationRequested)
        {
            if (!WaitForEvent(request, SelectionRequest, TimeSpan.FromMilliseconds(100)))
            {
                continue;
            }

            // XSelectionRequestEvent: requestor, selection, target, property, time from word 5 on.
            ulong requestor = (ulong)request[5];
            ulong target = (ulong)request[7];
            ulong property = request[8] == 0 ? target : (ulong)request[8];
            if (target == targets)
            {
                ulong[] atoms = [targets, utf8, StringAtom];
                fixed (ulong* list = atoms)
                {
                    XChangeProperty(_display, requestor, property, AtomAtom, 32, 0, (byte*)list, atoms.Length);
                }
            }
            else
            {
                fixed (byte* data = bytes)
                {
                    XChangeProperty(_display, requestor, property, target, 8, 0, data, bytes.Length);
                }
            }

            new Span<long>(reply, 24).Clear();
            reply[0] = SelectionNotify;
            reply[4] = (long)requestor;
            reply[5] = request[6];
            reply[6] = (long)target;
            reply[7] = (long)property;
            reply[8] = request[9];
            XSendEvent(_display, requestor, 0, 0, reply);
            XFlush(_display);
        }
    }

    public void Dispose()
    {
        XCloseDisplay(_display);
    }

    private bool WaitForEvent(long* xEvent, int type, TimeSpan timeout)
    {
        Stopwatch elapsed = Stopwatch.StartNew();
        while (elapsed.Elapsed < timeout)
        {
            if (XPending(_display) == 0)
            {
                Thread.Sleep(10);
                continue;
            }

            XNextEvent(_display, xEvent);
            if ((int)xEvent[0] == type)
            {
                return true;
            }
        }

        return false;
    }

    [DllImport(Library)] private static extern nint XOpenDisplay(string name);
    [DllImport(Library)] private static extern int XCloseDisplay(nint display);
    [DllImport(Library)] private static extern nint XSetErrorHandler(ErrorHandler handler);
    [DllImport(Library)] private static extern ulong XDefaultRootWindow(nint display);
    [DllImport(Library)] private static extern ulong XCreateSimpleWindow(nint display, ulong parent, int x, int y, uint width, uint height, uint borderWidth, ulong border, ulong background);
    [DllImport(Library)] private static extern int XSetWindowBackground(nint display, ulong window, ulong pixel);
    [DllImport(Library)] private static extern int XClearWindow(nint display, ulong window);
    [DllImport(Library)] private static extern ulong XCreateFontCursor(nint display, uint shape);
    [DllImport(Library)] private static extern int XDefineCursor(nint display, ulong window, ulong cursor);
    [DllImport(Library)] private static extern int XSelectInput(nint display, ulong window, long mask);
    [DllImport(Library)] private static extern int XMapWindow(nint display, ulong window);
    [DllImport(Library)] private static extern int XSetInputFocus(nint display, ulong window, int revertTo, ulong time);
    [DllImport(Library)] private static extern ulong XLookupKeysym(long* keyEvent, int index);
    [DllImport(Library)] private static extern ulong XInternAtom(nint display, string name, int onlyIfExists);
    [DllImport(Library)] private static extern int XSetSelectionOwner(nint display, ulong selection, ulong owner, ulong time);
    [DllImport(Library)] private static extern int XConvertSelection(nint display, ulong selection, ulong target, ulong property, ulong requestor, ulong time);
    [DllImport(Library)] private static extern int XGetWindowProperty(nint display, ulong window, ulong property, long offset, long length, int delete, ulong requestedType, out ulong actualType, out int actualFormat, out ulong itemCount, out ulong bytesAfter, out nint data);
    [DllImport(Library)] private static extern int XChangeProperty(nint display, ulong window, ulong property, ulong type, int format, int mode, byte* data, int elementCount);
    [DllImport(Library)] private static extern int XSendEvent(nint display, ulong window, int propagate, long eventMask, long* xEvent);
    [DllImport(Library)] private static extern int XFree(nint data);
    [DllImport(Library)] private static extern int XPending(nint display);
    [DllImport(Library)] private static extern int XNextEvent(nint display, long* xEvent);
    [DllImport(Library)] private static extern int XFlush(nint display);
    [DllImport(Library)] private static extern int XSync(nint display, int discard);
}
