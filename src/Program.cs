using System;
using System.Windows.Forms;

namespace SpookySaver {
internal static class Program {
    /// <summary>
    /// Windows starts a saver with /s (run), /p &lt;hwnd&gt; (preview) or /c, /c:&lt;hwnd&gt; or nothing
    /// (configure). The letter may come in either case, the number after a space or a colon.
    /// </summary>
    [STAThread]
    static void Main(string[] args) {
        string mode = args.Length > 0 ? args[0].Trim().ToLowerInvariant() : "/c";
        if (mode.StartsWith("/s"))
            Application.Run(new SaverForm(new Renderer(new Settings())));
        else if (mode.StartsWith("/p"))
            Application.Run(new Preview(new Renderer(new Settings()),
                                        new IntPtr(long.Parse(mode.Length > 3 ? mode.Substring(3) : args[1]))));
        else if (mode.StartsWith("/c"))
            MessageBox.Show("This screen saver has no options that you can set.", "SpookySaver",
                            MessageBoxButtons.OK, MessageBoxIcon.Information);
    }
}
}
