using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace SpookySaver {
// ------------------------------------------------------------ preview in the settings dialog

/// <summary>
/// The small picture in Windows' Screen Saver settings. Renders off-screen, with its GL context on
/// a window of its own that is never shown, and paints each frame into the given window. Ends
/// when that window is gone.
/// </summary>
internal class Preview : ApplicationContext {
    [StructLayout(LayoutKind.Sequential)]
    struct RECT { public int Left, Top, Right, Bottom; }
    [DllImport("user32.dll")] static extern bool IsWindow(IntPtr hwnd);
    [DllImport("user32.dll")] static extern bool GetClientRect(IntPtr hwnd, out RECT r);

    private readonly Renderer renderer;
    private readonly IntPtr parent;
    private readonly Form hidden = new Form();
    private readonly Stopwatch clock = Stopwatch.StartNew();
    private readonly Timer timer = new Timer { Interval = 15 };
    private readonly List<Rectangle> vps;
    private readonly int w, h;
    private readonly uint fbo;

    public Preview(Renderer r, IntPtr hwnd) {
        renderer = r; parent = hwnd;
        RECT rc; GetClientRect(hwnd, out rc);
        w = rc.Right - rc.Left; h = rc.Bottom - rc.Top;
        vps = new List<Rectangle> { new Rectangle(0, 0, w, h) };
        SaverForm.MakeContext(hidden.Handle);
        renderer.Init();
        fbo = renderer.FboForTexture(Renderer.MakeTexture(w, h, 0x8058 /*GL_RGBA8*/, GL.RGBA, GL.UNSIGNED_BYTE));
        timer.Tick += (s, e) => Frame();
        timer.Start();
    }

    private void Frame() {
        renderer.Draw(w, h, vps, clock.Elapsed.TotalSeconds, fbo, 1f, false, false);
        using (Bitmap bmp = renderer.ReadBack(fbo, w, h)) {
            // Asked just before painting: the window may close while the frame is drawn.
            if (!IsWindow(parent)) { timer.Dispose(); hidden.Dispose(); ExitThread(); return; }
            using (Graphics g = Graphics.FromHwnd(parent)) g.DrawImage(bmp, 0, 0);
        }
    }
}
}
