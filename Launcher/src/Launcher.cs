using System.Diagnostics;
using System.IO;
using System.Windows.Forms;

class Launcher {
    static void Main(string[] args) {
        var root = System.AppDomain.CurrentDomain.BaseDirectory;
        var psi = new ProcessStartInfo(Path.Combine(root, @"base\resources\bin\workbot-node\node.exe"));
        psi.UseShellExecute = false;
        psi.CreateNoWindow = true;
        psi.WorkingDirectory = root;
        psi.EnvironmentVariables.Remove("NODE_OPTIONS");
        psi.EnvironmentVariables.Remove("NODE_PATH");
        psi.Arguments = "launch.cjs";
        foreach (var a in args) {
            // Each kept link is wrapped in quotes, and a quote or trailing backslash would break
            // that quoting, so such links are dropped.
            if (a.StartsWith("workbot://") && !a.Contains("\"") && !a.EndsWith("\\"))
                psi.Arguments += " \"" + a + "\"";
        }
        try {
            Process.Start(psi);
        } catch (System.Exception ex) {
            MessageBox.Show(ex.Message, "Work Bot");
        }
    }
}
