using System.IO;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using Remote.Link;
using Remote.Sessions;
using Remote.Vnc;

namespace Remote.App;

// One RFB (VNC) server tab. The <see cref="Screen"/> control paints the framebuffer and sends
// keyboard, mouse and wheel back. Updates from the client's receive loop only mark the picture
// dirty, and a 30 Hz timer repaints it, so a burst of rectangles is one repaint rather than one
// per rectangle. Through an SSH host the connection is a tunnel over that session; otherwise it
// is a direct socket. The password is the stored one, or a prompt for it.
internal sealed class VncView : SessionView
{
    private readonly Screen _screen;
    private VncClient? _client;
    private RemoteSession? _tunnel;   // the SSH host the screen program is tunnelled through
    private CancellationTokenSource? _run;
    private Bitmap? _bitmap;          // 32 bits per pixel
    private bool _dirty;              // set by the read loops, cleared by the frame timer
    private readonly System.Windows.Forms.Timer _frame = new() { Interval = 33 };
    private string _lastClipboard = "";

    public VncView(AppServices services, SessionProfile profile)
        : base(services, profile)
    {
        _screen = new Screen(this) { Dock = DockStyle.Fill };
        Controls.Add(_screen);
        _frame.Tick += (_, _) => Refresh();
    }

    public override async Task ConnectAsync()
    {
        // A second request while a connection is under way or up is ignored, so only one client
        // and one token source exist at a time.
        if (State is SessionState.Connecting or SessionState.Connected)
        {
            return;
        }
        Set(SessionState.Connecting, $"Connecting to {Profile.Host}:{Profile.EffectivePort}");
        _run = new CancellationTokenSource();

        try
        {
            Stream stream;
            if (Profile.TunnelThrough is { } hostId &&
                Services.Sessions.Find(hostId) is { } host)
            {
                // The tunnel host's prompts use the tab as owner; the second argument's callback
                // is given nothing to do.
                UiPrompts prompts = new(this, _ => { });
                _tunnel = new RemoteSession(host, Services.Secrets, Services.KnownHosts, prompts,
                    Services.Log, Services.LogDirectory);
                await _tunnel.ConnectAsync(80, 24, _run.Token, shell: false);
                stream = await _tunnel.OpenTunnelAsync(Profile.Host, Profile.EffectivePort, _run.Token);
            }
            else
            {
                stream = await Remote.Ssh.ProxyConnector.ConnectAsync(Profile.Host, Profile.EffectivePort,
                    proxy: null, TimeSpan.FromSeconds(20), _run.Token);
            }
            VncClient client = await VncClient.ConnectAsync(stream, new VncOptions
            {
                ViewOnly = Profile.ViewOnly, LocalCursor = false,
                // The stored password when there is one, otherwise a prompt.
                Password = async token =>
                {
                    if (Profile.PasswordToUse is { Length: > 0 } protectedPassword)
                    {
                        try
                        {
                            return Services.Secrets.Unprotect(protectedPassword);
                        }
                        catch (InvalidOperationException)
                        {
                            // Cannot be unprotected here - prompt rather than fail.
                        }
                    }
                    UiPrompts prompts = new(this, _ => { });
                    return await prompts.SecretAsync(Profile.DisplayName,
                        "VNC password for " + Profile.Host + ":", false, token);
                }
            }, _run.Token);
            _client = client;
            // These handlers run on the client's receive loop, so they only set the flag; the
            // bitmap is built on the UI thread by the frame timer.
            client.Updated += _ => _dirty = true;
            client.Resized += (_, _) => _dirty = true;
            client.ClipboardReceived += text => Ui.Post(this, () => ReceiveClipboard(text));
            client.Closed += reason => Ui.Post(this, () => OnClosed(client, reason));
            // Not awaited: the loop runs until the token is cancelled or the connection closes,
            // which is reported through Closed.
            client.RunAsync(_run.Token);

            _dirty = true;
            _frame.Start();
            SetDetail(client.DesktopName);
            Set(SessionState.Connected, $"Connected - VNC {client.ProtocolVersion}, " +
                $"{client.SecurityType}, {client.Width} x {client.Height}" +
                (_tunnel == null ? "" : ", through SSH"));
            Services.Sessions.Connected(Profile.Id);
            _screen.Focus();
        }
        catch (OperationCanceledException)
        {
            // Cancelling drops any tunnel or client already opened so nothing is left half
            // connected.
            await DropAsync();
            Set(SessionState.Disconnected, "Canceled");
        }
        catch (Exception ex) when (ex is VncException or Ssh.SshException or IOException)
        {
            await DropAsync();
            Set(SessionState.Disconnected, ex.Message);
            Services.Log(Profile.Target + " (VNC): " + ex.Message);
        }
        _screen.Invalidate();
    }

    private void OnClosed(VncClient client, Exception? reason)
    {
        // A close that arrives after a reconnect belongs to the old client, so it is ignored
        // rather than tearing down the new session.
        if (!ReferenceEquals(client, _client))
        {
            return;
        }
        _ = DropAsync();
        Set(SessionState.Disconnected, reason?.Message ?? "Disconnected");
        _screen.Invalidate();
    }

    public override async Task DisconnectAsync()
    {
        await DropAsync();
        Set(SessionState.Disconnected, "Disconnected");
        _screen.Invalidate();
    }

    private async Task DropAsync()
    {
        _frame.Stop();
        _run?.Cancel();
        // Taking the client out atomically means a second drop, from a close event, Dispose or a
        // disconnect racing it, finds null and does not dispose the same client twice.
        VncClient? client = Interlocked.Exchange(ref _client, null);
        if (client != null)
        {
            await client.DisposeAsync();
        }
        if (_tunnel != null)
        {
            await _tunnel.DisposeAsync();
            _tunnel = null;
        }
    }

    // Ctrl+Alt+Del through the toolbar, since Windows keeps that combination for itself. The three
    // keysyms (left Control, left Alt, Delete) go down in order and come up in reverse order.
    public void SendCtrlAltDel()
    {
        VncClient? client = _client;
        if (client is null)
        {
            return;
        }
        // Off the UI thread, so the six sends go out in order without blocking the window.
        _ = Task.Run(async () =>
        {
            foreach (bool down in new[] { true, false })
            {
                // The order of the array is the press order; the release pass walks it backwards.
                uint[] order = { VncKeys.ControlL, VncKeys.AltL, VncKeys.Delete };
                foreach (uint key in down ? (IEnumerable<uint>)order : Enumerable.Reverse(order))
                {
                    await client.SendKeyAsync(key, down);
                }
            }
        });
    }

    private void Refresh()
    {
        if (!_dirty || _client is not { } client)
        {
            return;
        }
        // Cleared before the copy, so an update that lands during it sets the flag again and is
        // picked up on the next tick.
        _dirty = false;
        // Held while copying so the receive loop cannot write into the framebuffer or change its
        // size halfway through a row.
        lock (client.FramebufferLock)
        {
            // A resize from the server gives a new bitmap; the old one is disposed first.
            if (_bitmap is null || _bitmap.Width != client.Width || _bitmap.Height != client.Height)
            {
                _bitmap?.Dispose();
                _bitmap = new Bitmap(client.Width, client.Height,
                    System.Drawing.Imaging.PixelFormat.Format32bppRgb);
            }
            // The client keeps a tightly packed array and the bitmap does not, so the rows
            // go across a line at a time rather than all at once.
            System.Drawing.Imaging.BitmapData data = _bitmap.LockBits(
                new Rectangle(0, 0, _bitmap.Width, _bitmap.Height),
                System.Drawing.Imaging.ImageLockMode.WriteOnly,
                System.Drawing.Imaging.PixelFormat.Format32bppRgb);
            try
            {
                for (int row = 0; row < client.Height; row++)
                {
                    // Each row is Width ints from the packed array, written at Stride bytes apart;
                    // for 1024 wide the source offset of row 3 is 3072 ints.
                    Marshal.Copy(client.Framebuffer, row * client.Width,
                        data.Scan0 + row * data.Stride, client.Width);
                }
            }
            finally
            {
                _bitmap.UnlockBits(data);
            }
        }
        _screen.Invalidate();
    }

    private void ReceiveClipboard(string text)
    {
        if (!Profile.Clipboard || text.Length == 0)
        {
            return;
        }
        try
        {
            // Line ends are made \r\n for Windows; the text is remembered so focusing the tab does
            // not send the same text straight back.
            _lastClipboard = text.Replace("\r\n", "\n").Replace("\n", "\r\n");
            System.Windows.Forms.Clipboard.SetText(_lastClipboard);
        }
        catch (ExternalException)
        {
            // Another process holds the clipboard.
        }
    }

    // Called when the screen gets the focus, so the local clipboard goes across when the user
    // turns to this tab, and only when it changed since the last exchange.
    private void SendClipboard()
    {
        if (!Profile.Clipboard || Profile.ViewOnly || _client is not { } client)
        {
            return;
        }
        try
        {
            if (System.Windows.Forms.Clipboard.ContainsText())
            {
                string? value = System.Windows.Forms.Clipboard.GetText();
                // Empty text, text of a million characters or more, and text unchanged since the
                // last exchange are not sent.
                if (value is { Length: > 0 and < 1_000_000 } && value != _lastClipboard)
                {
                    _lastClipboard = value;
                    _ = client.SendClipboardAsync(value);
                }
            }
        }
        catch (ExternalException)
        {
            // Another process holds the clipboard.
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _frame.Dispose();
            // Not awaited; the timer is already disposed, and dropping stops it before cancelling
            // and disposing the client and tunnel.
            _ = DropAsync();
            _bitmap?.Dispose();
        }
        base.Dispose(disposing);
    }

    // The framebuffer as a control: it scales the picture into the area and sends pointer and
    // key events, which it gets by taking the keyboard.
    private sealed class Screen : Control
    {
        private const int WmKeyDown = 0x100;
        private const int WmKeyUp = 0x101;
        private const int WmChar = 0x102;
        private const int WmSysKeyDown = 0x104;
        private const int WmSysKeyUp = 0x105;
        private const int WmSysChar = 0x106;

        private readonly VncView _view;
        private int _buttons;

        public Screen(VncView view)
        {
            _view = view;
            SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint |
                ControlStyles.Selectable | ControlStyles.ResizeRedraw | ControlStyles.Opaque |
                ControlStyles.UserPaint, true);
            TabStop = true;
        }

        // The picture, centred and shrunk to fit - never enlarged, and not stretched.
        private RectangleF Area()
        {
            if (_view._bitmap is not { } bitmap)
            {
                return RectangleF.Empty;
            }
            // The smaller of the two ratios keeps the aspect, and the cap at 1 stops enlarging: a
            // 1920 x 1080 screen in a 960 x 1000 area gets 0.5, so 960 x 540 drawn 230 from the
            // top.
            float scale = Math.Min(1.0f, Math.Min((float)ClientSize.Width / bitmap.Width,
                (float)ClientSize.Height / bitmap.Height));
            SizeF size = new(bitmap.Width * scale, bitmap.Height * scale);
            return new RectangleF((ClientSize.Width - size.Width) / 2f,
                (ClientSize.Height - size.Height) / 2f, size.Width, size.Height);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            e.Graphics.Clear(Ui.Dark ? Color.FromArgb(24, 25, 27) : Color.FromArgb(74, 80, 88));
            if (_view._client is { } && _view._bitmap is { } bitmap)
            {
                RectangleF area = Area();
                // Bilinear only when shrinking; at full size nearest neighbour keeps pixels sharp.
                e.Graphics.InterpolationMode = area.Width < bitmap.Width
                    ? System.Drawing.Drawing2D.InterpolationMode.Bilinear
                    : System.Drawing.Drawing2D.InterpolationMode.NearestNeighbor;
                e.Graphics.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.Half;
                e.Graphics.DrawImage(bitmap, area);
            }
            else
            {
                string text = _view.State == SessionState.Connecting
                    ? _view.Status
                    : _view.Status + "\r\n\r\nPress Enter to connect again.";
                TextRenderer.DrawText(e.Graphics, text, Ui.BaseFont,
                    ClientRectangle, Color.White, TextFormatFlags.HorizontalCenter |
                    TextFormatFlags.VerticalCenter | TextFormatFlags.WordBreak);
            }
        }

        // A point on the control mapped to a pixel of the server's framebuffer.
        private (int X, int Y)? Remote(Point point)
        {
            RectangleF area = Area();
            // An empty area, before the first frame, maps to nothing, which also avoids dividing
            // by a zero width.
            if (_view._client is not { } client || area.Width <= 0)
            {
                return null;
            }
            // The inverse of the scaling in Area: at scale 0.5 a click 100 pixels into the picture
            // becomes server pixel 200.
            return ((int)((point.X - area.Left) * client.Width / area.Width),
                (int)((point.Y - area.Top) * client.Height / area.Height));
        }

        private void Pointer(Point point, int extra = 0)
        {
            if (Remote(point) is { X: var x, Y: var y } && _view._client is { } client)
            {
                _ = client.SendPointerAsync(x, y, _buttons | extra);
            }
        }

        /// <summary>
        /// RFB button mask: bit 1 left, 2 middle, 4 right; other buttons are not sent.
        /// </summary>
        private static int Bit(MouseButtons button) => button switch
        {
            MouseButtons.Left => 1,
            MouseButtons.Middle => 2,
            MouseButtons.Right => 4,
            _ => 0,
        };

        protected override void OnMouseDown(MouseEventArgs e)
        {
            Focus();
            _buttons |= Bit(e.Button);
            Pointer(e.Location);
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            _buttons &= ~Bit(e.Button);
            Pointer(e.Location);
        }

        protected override void OnMouseMove(MouseEventArgs e) => Pointer(e.Location);

        // The wheel is buttons 4 and 5, pressed and then released.
        protected override void OnMouseWheel(MouseEventArgs e)
        {
            // Bit 8 is button 4, wheel up, and 16 is button 5, wheel down; the second call
            // releases it while keeping held buttons.
            Pointer(e.Location, e.Delta > 0 ? 8 : 16);
            Pointer(e.Location);
        }

        // The local clipboard goes across when the screen takes the focus.
        protected override void OnGotFocus(EventArgs e)
        {
            base.OnGotFocus(e);
            _view.SendClipboard();
        }

        // Every key is input, Tab and the arrows included, so none of them moves the focus away.
        protected override bool IsInputKey(Keys keyData) => true;

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // Enter on a closed session connects again; while connected no key is a command key.
            if (_view._client is null && keyData == Keys.Enter &&
                _view.State == SessionState.Disconnected)
            {
                // Not awaited; ConnectAsync catches its own connection errors and shows them as
                // the status.
                _view.ConnectAsync();
                return true;
            }
            // While connected, false lets every key, shortcuts included, reach WndProc and go to
            // the server.
            return _view._client is null && base.ProcessCmdKey(ref msg, keyData);
        }

        // While connected, keys go to the server as keysyms: key messages by virtual key, with the
        // extended bit of lParam telling the right-hand keys apart, and characters as a press and
        // a release.
        protected override void WndProc(ref Message m)
        {
            if (_view._client is { } client)
            {
                switch (m.Msg)
                {
                    case WmKeyDown or WmKeyUp or WmSysKeyDown or WmSysKeyUp:
                        // Bit 24 of lParam is the extended-key flag, which separates the
                        // right-hand Ctrl and Alt and the navigation keys from the keypad ones.
                        bool extended = (m.LParam & 0x1000000) != 0;
                        if (VncKeys.FromVirtualKey((int)m.WParam, extended) is { } key)
                        {
                            _ = client.SendKeyAsync(key, m.Msg is WmKeyDown or WmSysKeyDown);
                            // A key that maps to a keysym is consumed here, so the base class
                            // never turns it into a WM_CHAR as well.
                            return;
                        }
                        break;
                    // A character that maps to no keysym is still swallowed, so nothing is typed
                    // locally while connected.
                    case WmChar or WmSysChar:
                        uint keysym = VncKeys.FromChar((char)m.WParam);
                        if (keysym != 0)
                        {
                            _ = client.SendKeyAsync(keysym, true);
                            _ = client.SendKeyAsync(keysym, false);
                        }
                        return;
                }
            }
            base.WndProc(ref m);
        }
    }
}
