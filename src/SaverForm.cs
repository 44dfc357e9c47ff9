using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace SpookySaver {
// ------------------------------------------------------------ full-screen saver window

/// <summary>
/// Borderless and top-most over every monitor, with its own OpenGL context. Each monitor gets its
/// own viewport, so each has its own camera.
/// </summary>
internal class SaverForm : Form {
    [StructLayout(LayoutKind.Sequential)]
    struct PIXELFORMATDESCRIPTOR {
        public ushort nSize, nVersion; public uint dwFlags;
        public byte iPixelType, cColorBits, cRedBits, cRedShift, cGreenBits, cGreenShift, cBlueBits, cBlueShift,
            cAlphaBits, cAlphaShift, cAccumBits, cAccumRedBits, cAccumGreenBits, cAccumBlueBits, cAccumAlphaBits,
            cDepthBits, cStencilBits, cAuxBuffers, iLayerType, bReserved;
        public uint dwLayerMask, dwVisibleMask, dwDamageMask;
    }
    [DllImport("user32.dll")] static extern IntPtr GetDC(IntPtr hwnd);
    [DllImport("gdi32.dll")] static extern int ChoosePixelFormat(IntPtr hdc, ref PIXELFORMATDESCRIPTOR pfd);
    [DllImport("gdi32.dll")] static extern bool SetPixelFormat(IntPtr hdc, int format, ref PIXELFORMATDESCRIPTOR pfd);
    [DllImport("gdi32.dll")] static extern bool SwapBuffers(IntPtr hdc);
    [DllImport("opengl32.dll")] static extern IntPtr wglCreateContext(IntPtr hdc);
    [DllImport("opengl32.dll")] static extern bool wglMakeCurrent(IntPtr hdc, IntPtr hglrc);

    private readonly Renderer renderer;
    private readonly Stopwatch clock = Stopwatch.StartNew();
    private readonly Timer timer = new Timer { Interval = 15 };
    private IntPtr dc;
    private Point? mouseStart;

    public SaverForm(Renderer r) {
        renderer = r;
        FormBorderStyle = FormBorderStyle.None; StartPosition = FormStartPosition.Manual;
        Bounds = SystemInformation.VirtualScreen; TopMost = true; ShowInTaskbar = false;
        // GL paints every pixel, so the form paints no background over it.
        SetStyle(ControlStyles.Opaque | ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint, true);
        Cursor.Hide();
        timer.Tick += (s, e) => Frame();
        FormClosed += (s, e) => timer.Dispose();
    }

    /// <summary>
    /// Gives the window a double-buffered RGBA pixel format and an OpenGL context, current on this
    /// thread. Returns the window's device context.
    /// </summary>
    internal static IntPtr MakeContext(IntPtr hwnd) {
        IntPtr hdc = GetDC(hwnd);
        var pfd = new PIXELFORMATDESCRIPTOR { nSize = 40, nVersion = 1, dwFlags = 0x25 /*DRAW_TO_WINDOW|SUPPORT_OPENGL|DOUBLEBUFFER*/,
                                              cColorBits = 32, cAlphaBits = 8, cDepthBits = 24, cStencilBits = 8 };
        if (!SetPixelFormat(hdc, ChoosePixelFormat(hdc, ref pfd), ref pfd)) throw new Exception("no OpenGL pixel format");
        IntPtr rc = wglCreateContext(hdc);
        if (rc == IntPtr.Zero || !wglMakeCurrent(hdc, rc)) throw new Exception("no OpenGL context");
        return hdc;
    }

    protected override void OnHandleCreated(EventArgs e) {
        base.OnHandleCreated(e);
        dc = MakeContext(Handle);
        renderer.Init();
        timer.Start();
    }

    private void Frame() {
        // Screen bounds in window pixels, with GL's Y running up from the bottom edge.
        Rectangle vs = SystemInformation.VirtualScreen;
        var vps = new List<Rectangle>();
        foreach (Screen s in Screen.AllScreens)
            vps.Add(new Rectangle(s.Bounds.X - vs.X, vs.Bottom - s.Bounds.Bottom, s.Bounds.Width, s.Bounds.Height));
        renderer.Draw(ClientSize.Width, ClientSize.Height, vps, clock.Elapsed.TotalSeconds, 0, 1f, false, false);
        SwapBuffers(dc);
    }

    protected override void OnKeyDown(KeyEventArgs e) { Close(); }
    protected override void OnMouseDown(MouseEventArgs e) { Close(); }
    // The first move only records where the mouse is; a move of more than a few pixels ends it.
    protected override void OnMouseMove(MouseEventArgs e) {
        if (mouseStart == null) mouseStart = e.Location;
        else if (Math.Abs(e.X - mouseStart.Value.X) + Math.Abs(e.Y - mouseStart.Value.Y) > 6) Close();
    }
}
}
