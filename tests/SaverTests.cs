using System;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;
using Xunit;

namespace SpookySaver.Tests {
/// <summary>
/// Runs the saver window and the preview, each with its own GL context; needs an X display
/// (xvfb-run) with Mesa.
/// </summary>
public class SaverTests {
    // Runs the message loop for the given time, or until done says so.
    static void Pump(double seconds, Func<bool> done = null) {
        var sw = Stopwatch.StartNew();
        while (sw.Elapsed.TotalSeconds < seconds && (done == null || !done())) { Application.DoEvents(); System.Threading.Thread.Sleep(5); }
    }

    static int Colours(Bitmap b) {
        var seen = new System.Collections.Generic.HashSet<int>();
        for (int y = 0; y < b.Height; y += 7) for (int x = 0; x < b.Width; x += 7) seen.Add(b.GetPixel(x, y).ToArgb());
        return seen.Count;
    }

    [Fact]
    public void SaverWindowAnimatesAndClosesOnAKey() {
        var renderer = new Renderer(new Settings());
        var form = new SaverForm(renderer);
        bool closed = false;
        form.FormClosed += (s, e) => closed = true;
        form.Show();
        Pump(1.5);
        int w = form.ClientSize.Width, h = form.ClientSize.Height;
        Bitmap first = renderer.ReadBack(0, w, h);
        Pump(1.5);
        Bitmap second = renderer.ReadBack(0, w, h);
        Assert.True(Colours(first) > 50, "the frame is flat");
        int changed = 0;
        for (int y = 0; y < h; y += 7) for (int x = 0; x < w; x += 7) if (first.GetPixel(x, y) != second.GetPixel(x, y)) changed++;
        Assert.True(changed > 100, "the frames do not change");
        // A real key press through the X server (XTEST), as a user would give it.
        Process.Start("xdotool", "key a").WaitForExit();
        Pump(10, () => closed);
        Assert.True(closed);
    }

    [Fact]
    public void PreviewPaintsIntoTheGivenWindowUntilItIsGone() {
        var target = new Form { FormBorderStyle = FormBorderStyle.None, StartPosition = FormStartPosition.Manual,
                                Bounds = new Rectangle(0, 0, 200, 150), BackColor = Color.Black };
        target.Show();
        Pump(0.5);
        var preview = new Preview(new Renderer(new Settings()), target.Handle);
        bool ended = false;
        preview.ThreadExit += (s, e) => ended = true;
        Pump(2);
        using (var shot = new Bitmap(200, 150)) {
            using (Graphics g = Graphics.FromImage(shot)) g.CopyFromScreen(target.PointToScreen(Point.Empty), Point.Empty, shot.Size);
            Assert.True(Colours(shot) > 50, "the preview paints nothing into the window");
        }
        Assert.False(ended);
        target.Dispose();
        Pump(10, () => ended);
        Assert.True(ended);
    }
}
}
