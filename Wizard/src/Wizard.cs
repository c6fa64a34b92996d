/*
 * Runs a borderless WebView2 install wizard that shows an embedded HTML page and exchanges string
 * commands and JSON messages with it. Product holds the version, size and expected file checksums,
 * and Installation suggests, normalizes and checks folders and runs the bundled install.exe
 * silently. Wizard opens the page, waits for its "ready" message, then moves a single shared
 * target folder through choose, browse, install and launch commands. Installation runs on a worker
 * thread and reports progress back through the UI thread. The process exit code starts at 1602,
 * becomes 0 after a verified install and 81 when the page cannot be shown.
 */
using System;
using System.Drawing;
using System.IO;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Win32;

internal static class Product
{
    public const string Version = "1.78.67";
    public const string Id = "c7ca9dd7-ebdd-59d0-8453-53ba2a2f2ef7";
    public const string Name = "Work Bot";
    /// <summary>
    /// Installed size in bytes; it feeds the free-space check in Validate and is sent to the page
    /// for display.
    /// </summary>
    public const long Bytes = 871280350;
    /// <summary>
    /// Pairs of install-relative path and uppercase hex SHA-256, which Run compares after
    /// install.exe exits.
    /// </summary>
    public static readonly string[][] Hashes = new string[][] {
        new string[] { "Work Bot.exe", "2D98BC28387488DB2A5B6B8A95067B30E841C96C8A10A5DE6A4AED68009DC0E2" },
        new string[] { "launch.cjs", "AE0F13377D4B31C75D074B9948FD0A12F55757EEB972647DE38F4192DABB68E7" },
        new string[] { "update.cjs", "65AC0C241EA5A69805F20B5FDF174B48BA533D8B7960E263C43C9B2915E4C47F" },
        new string[] { "release.pem", "3E21DE7B0A7C322969D4AF4D029DA8F3D6120A99E2A32A237CA83459A310E4DE" },
        new string[] { "base\\Work Bot.exe", "861C2B2382BE448F68353EC511E7EF336051650446C143A36C51E16819C551F3" },
        new string[] { "base\\resources\\app.asar", "671C47663BE0E32C18463654363D8D67A7C09C1D2702C62BA12AF763817C8B77" },
        new string[] { "base\\resources\\bin\\WorkBotService.exe", "20F4F1EDEC4091EA307F65C773FA13A125A7EF4824EEEFCAE361463A06DC2C95" },
        new string[] { "base\\resources\\bin\\workbot-node\\node.exe", "33B1BC1A8ACA11FD5A4F2699E51019C63C0AF30CF437701D07AF69BE7706771B" },
        new string[] { "base\\resources\\update.cjs", "65AC0C241EA5A69805F20B5FDF174B48BA533D8B7960E263C43C9B2915E4C47F" },
        new string[] { "base\\resources\\cleanup.cjs", "5507B8E3230760577796C67698930FF6058F194D13DAF7EC6F9483730EF46376" }
    };
}

internal static class Installation
{
    const long MiB = 1048576;
    /// <summary>
    /// Folder recorded by an earlier install under HKCU\Software\&lt;Id&gt;; it is empty when the
    /// value is absent.
    /// </summary>
    static readonly string Previous = Convert.ToString(Registry.GetValue("HKEY_CURRENT_USER\\Software\\" + Product.Id, "InstallLocation", "")) ?? String.Empty;
    static readonly string Payload = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "install.exe");

    /// <summary>
    /// Field order and types match the kernel32 IO counter layout that GetProcessIoCounters fills;
    /// only WriteBytes is read.
    /// </summary>
    struct Counters
    {
        public ulong Reads;
        public ulong Writes;
        public ulong Other;
        public ulong ReadBytes;
        public ulong WriteBytes;
        public ulong OtherBytes;
    }

    [DllImport("kernel32.dll")]
    static extern bool GetProcessIoCounters(IntPtr process, out Counters counters);
    /// <summary>
    /// Case-insensitive path equality that ignores trailing backslashes, so "D:\Work Bot\" equals
    /// "d:\work bot".
    /// </summary>
    public static bool Same(string a, string b) {
        return String.Equals(a.TrimEnd('\\'), b.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Probes write access by creating a uniquely named file that the OS deletes on close; any
    /// exception means not writable.
    /// </summary>
    static bool Writable(string directory) {
        try {
            string file = Path.Combine(directory, ".workbot-" + Guid.NewGuid().ToString("N"));
            using (new FileStream(file, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1, FileOptions.DeleteOnClose)) {}
            return true;
        } catch (Exception) { return false; }
    }

    /// <summary>
    /// The previous install folder wins if it still exists. Otherwise it picks the non-system,
    /// ready, fixed drive with the most free space above 3 GiB whose root is writable and has no
    /// existing "Work Bot" entry. For example, with D: at 10 GiB and E: at 50 GiB free, the result
    /// is E:\Work Bot. If no drive qualifies, it returns LocalAppData\Programs\Work Bot.
    /// </summary>
    public static string Recommend() {
        if (!String.IsNullOrWhiteSpace(Previous) && Directory.Exists(Previous)) return Previous;
        string root = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        string fallback = Path.Combine(root, "Programs", Product.Name);
        long bestFree = 3L * 1024 * MiB;
        foreach (DriveInfo drive in DriveInfo.GetDrives()) {
            try {
                // Per-drive errors only skip that drive; a drive that is not ready or is denied
                // does not stop the scan.
                if (drive.DriveType != DriveType.Fixed || Same(drive.Name, Path.GetPathRoot(Environment.SystemDirectory)) || !drive.IsReady || drive.AvailableFreeSpace <= bestFree) continue;
                string candidate = Path.Combine(drive.Name, Product.Name);
                if (Directory.Exists(candidate) || File.Exists(candidate) || !Writable(drive.Name)) continue;
                fallback = candidate;
                bestFree = drive.AvailableFreeSpace;
            } catch (IOException) {
            } catch (UnauthorizedAccessException) {}
        }
        return fallback;
    }

    /// <summary>
    /// Accepts only an absolute, already-normalized path of 3 to 130 characters on a fixed drive
    /// letter, with no quotes, wildcards, line breaks or further colons. The result is a dedicated
    /// subfolder: "D:\Apps" becomes "D:\Apps\Work Bot", while "D:\Apps\Work Bot" or the previous
    /// install folder is kept as is.
    /// </summary>
    public static string Target(string directory) {
        directory = directory.Trim();
        if (directory.Length < 3 || directory.Length > 130 || directory[1] != ':' || directory[2] != '\\' ||
            !Char.IsLetter(directory[0]) || directory.IndexOfAny(new char[] {'\'', '"', '\r', '\n', '*', '?', '<', '>', '|'}) >= 0 || directory.IndexOf(':', 2) >= 0 ||
            !Same(directory, Path.GetFullPath(directory)) || new DriveInfo(directory[0].ToString()).DriveType != DriveType.Fixed) {
            throw new IOException("请选择本地磁盘上的有效文件夹。");
        }
        if (Same(directory, Previous) || Same(Path.GetFileName(directory), Product.Name)) return directory;
        return Path.Combine(directory, Product.Name);
    }

    /// <summary>
    /// Throws if the path has no usable root or the drive cannot be queried, so callers also use it
    /// as an accessibility check.
    /// </summary>
    public static long Free(string path) { return new DriveInfo(Path.GetPathRoot(path)).AvailableFreeSpace; }
    /// <summary>
    /// Runs all checks again just before install, since the folder, disk and running processes may
    /// have changed after selection. The path must already be in the form Target returns.
    /// </summary>
    static void Validate(string path) {
        if (String.IsNullOrWhiteSpace(path) || path.Length > 130 || path.Length < 4 || path[1] != ':' || path[2] != '\\' ||
            path.IndexOfAny(new char[] {'\'', '"', '\r', '\n'}) >= 0 || !Same(path, Path.GetFullPath(path)) || !Same(path, Target(path))) {
            throw new IOException("请在本地磁盘上选择一个较短的安装目录。");
        }
        DriveInfo drive = new DriveInfo(Path.GetPathRoot(path));
        if (drive.DriveType != DriveType.Fixed) throw new IOException("请选择本地固定磁盘。");
        DirectoryInfo target = new DirectoryInfo(path);
        DirectoryInfo existing = null;
        // Walks from the target up to the drive root. It rejects any existing link or junction
        // along the way and records the deepest existing ancestor for the write probe.
        for (DirectoryInfo cursor = target; cursor != null; cursor = cursor.Parent) {
            if (cursor.Exists && (cursor.Attributes & FileAttributes.ReparsePoint) != 0) throw new IOException("请选择实际文件夹，不能通过链接安装。");
            if (cursor.Exists && existing == null) existing = cursor;
        }
        if (File.Exists(path) || existing == null || !Writable(existing.FullName)) throw new IOException("安装目录不可写，请更换位置。");
        // A non-empty folder is accepted only when it is the previous install and still holds
        // launch.cjs and the main executable, so the install acts as an in-place upgrade.
        if (target.Exists && target.GetFileSystemInfos().Length > 0 && (!Same(path, Previous) || !File.Exists(Path.Combine(path, "launch.cjs")) || !File.Exists(Path.Combine(path, Product.Name + ".exe")))) {
            throw new IOException("该目录中已有其他文件，请选择空目录。");
        }
        if (!String.IsNullOrEmpty(Previous) && !Same(path, Previous)) {
            // A new folder may neither sit inside the old install nor contain it.
            if (path.StartsWith(Previous.TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase) || Previous.StartsWith(path.TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase)) throw new IOException("新旧安装目录不能相互包含。");
        }
        // Temp space needed is the product size plus the installer size plus 128 MiB. The target
        // drive needs the fixed count, plus that same amount again when the temp folder is on the
        // same drive.
        long required = Product.Bytes + new FileInfo(Payload).Length + 128L * MiB;
        long driveRequired = 1005498078L;
        string temp = Path.GetTempPath();
        if (Same(drive.Name, Path.GetPathRoot(temp))) driveRequired += required;
        if (Free(temp) < required) throw new IOException("Windows 临时目录空间不足，请先腾出约 1.2 GB。");
        if (drive.AvailableFreeSpace < driveRequired) throw new IOException("可用空间不足，请选择空间更大的磁盘。");
        // Refuses to install while any process with the product's name is still running; each
        // Process object is disposed as it is checked.
        foreach (Process running in Process.GetProcessesByName(Product.Name)) {
            using (running) if (!running.HasExited) throw new IOException("请先保存工作，并从托盘完全退出 Work Bot，然后重试。");
        }
    }

    public static void Run(string directory, bool shortcut, Action<int, string> report) {
        Validate(directory);
        report(0, "正在准备安装文件…");
        // The folder is appended last without quotes; Validate has already rejected quotes and
        // line breaks. The shortcut flag only controls whether --no-desktop-shortcut is passed.
        ProcessStartInfo info = new ProcessStartInfo(Payload, "/S /currentuser " + (shortcut ? "" : "--no-desktop-shortcut ") + "/D=" + directory);
        info.UseShellExecute = false;
        info.WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory;
        using (Process process = Process.Start(info)) {
            long expected = new FileInfo(Payload).Length + 1742560700L;
            int last = 0;
            // Polls every 150 ms and maps bytes written by the installer to 0–96 percent. For
            // example, half the expected bytes gives 48, shown as the unpacking stage. Reports are
            // sent only when the value rises.
            while (!process.WaitForExit(150)) {
                Counters counters;
                if (GetProcessIoCounters(process.Handle, out counters)) {
                    int value = (int)Math.Min(96, (double)counters.WriteBytes * 96 / expected);
                    if (value > last) { last = value; report(value, value < 12 ? "正在准备安装文件…" : value < 55 ? "正在解压应用文件…" : "正在写入安装目录…"); }
                }
            }
            if (process.ExitCode != 0) throw new IOException("安装未完成，错误代码 " + process.ExitCode + "。请退出应用后重试。");
        }
        report(97, "正在校验安装文件…");
        // Each listed file must exist and hash to its recorded value; a missing file throws from
        // OpenRead and a mismatch throws IOException.
        foreach (string[] item in Product.Hashes) using (SHA256 sha = SHA256.Create())
            using (FileStream stream = File.OpenRead(Path.Combine(directory, item[0])))
                if (BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "") != item[1]) throw new IOException("文件校验失败，请重新下载安装包。");
        // The install must also have recorded the same folder in the registry that Recommend reads
        // on the next run.
        if (!Same(directory, Convert.ToString(Registry.GetValue("HKEY_CURRENT_USER\\Software\\" + Product.Id, "InstallLocation", "")))) throw new IOException("安装位置未正确登记，请重试。");
    }
}

class Wizard : Form
{
    [DllImport("user32.dll")] static extern bool SetProcessDPIAware();
    [DllImport("user32.dll")] static extern bool ReleaseCapture();
    [DllImport("user32.dll")] static extern IntPtr SendMessage(IntPtr hwnd, int message, IntPtr w, IntPtr l);
    [DllImport("gdi32.dll")] static extern IntPtr CreateRoundRectRgn(int left, int top, int right, int bottom, int width, int height);
    [DllImport("gdi32.dll")] static extern bool DeleteObject(IntPtr handle);
    [STAThread]
    static int Main() {
        SetProcessDPIAware();
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        try { using (Wizard wizard = new Wizard()) { Application.Run(wizard); return wizard.exitCode; } }
        catch (Exception) { return 81; }
    }
    /// <summary>
    /// Calls are compiled only when WIZARD_TEST is defined; it then appends to a file named from
    /// the WORKBOT_FIXTURE variable.
    /// </summary>
    [Conditional("WIZARD_TEST")]
    static void Trace(string text) { File.AppendAllText(Environment.GetEnvironmentVariable("WORKBOT_FIXTURE") + ".trace", text + "\n"); }

    readonly WebView2 view;
    readonly JavaScriptSerializer json;
    /// <summary>
    /// Current install folder, always in the form Target returns; it is set on "ready" and on
    /// "choose:" and read by install and launch.
    /// </summary>
    string target;
    bool installing;
    bool completed;
    bool opened;
    int exitCode;
    /// <summary>
    /// One shared handler marks every new-window request as handled, so the page cannot open
    /// windows.
    /// </summary>
    static EventHandler<CoreWebView2NewWindowRequestedEventArgs> refuseNewWindow;

    Wizard() {
        view = new WebView2();
        json = new JavaScriptSerializer();
        exitCode = 1602;
        Text = "Work Bot 安装向导";
        Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = Color.FromArgb(255, 249, 240);
        MaximizeBox = false;
        Rectangle work = Screen.FromPoint(Cursor.Position).WorkingArea;
        using (var g = CreateGraphics()) {
            // The scale is the DPI ratio, capped so the 896×532 layout fits the working area with
            // a margin. At 144 DPI on a 1920×1040 area, the fit limits are about 2.1 and 1.9, so
            // 1.5 applies and the window is 1344×798.
            double scale = Math.Min(g.DpiX / 96.0, Math.Min((work.Width - 32) / 896.0, (work.Height - 36) / 532.0));
            ClientSize = new Size((int)(896 * scale), (int)(532 * scale));
            int radius = (int)(44 * scale);
            // Rounds the borderless window's corners; the Region is built from the GDI handle
            // before the handle is deleted.
            IntPtr shape = CreateRoundRectRgn(0, 0, Width + 1, Height + 1, radius, radius);
            Region = Region.FromHrgn(shape);
            DeleteObject(shape);
        }
        view.Dock = DockStyle.Fill;
        view.DefaultBackgroundColor = BackColor;
        Controls.Add(view);
        // While an install runs, user attempts to close the window are ignored.
        FormClosing += delegate(object s, FormClosingEventArgs e) { if (installing && e.CloseReason == CloseReason.UserClosing) e.Cancel = true; };
        Shown += new EventHandler(Initialize);
    }

    /// <summary>
    /// WebView2 keeps its profile next to the executable. Browser features the page does not need
    /// are switched off.
    /// </summary>
    async void Initialize(object sender, EventArgs e) {
        try {
            string profile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "profile");
            CoreWebView2Environment environment = await CoreWebView2Environment.CreateAsync(null, profile, null);
            await view.EnsureCoreWebView2Async(environment);
            CoreWebView2 web = view.CoreWebView2;
            web.Settings.AreDefaultContextMenusEnabled = false;
            web.Settings.AreDevToolsEnabled = false;
            web.Settings.AreBrowserAcceleratorKeysEnabled = false;
            web.Settings.IsZoomControlEnabled = false;
            web.Settings.IsStatusBarEnabled = false;
            web.Settings.AreHostObjectsAllowed = false;
            if (refuseNewWindow == null) refuseNewWindow = delegate(object s, CoreWebView2NewWindowRequestedEventArgs a) { a.Handled = true; };
            web.NewWindowRequested += refuseNewWindow;
            bool first = true;
            // Only the first navigation, the embedded page loaded as about:blank or a data: URL,
            // may proceed; every later navigation is cancelled.
            web.NavigationStarting += delegate(object s, CoreWebView2NavigationStartingEventArgs a) {
                if (!first || (a.Uri != "about:blank" && !a.Uri.StartsWith("data:text/html"))) a.Cancel = true;
                first = false;
            };
            web.WebMessageReceived += new EventHandler<CoreWebView2WebMessageReceivedEventArgs>(Receive);
            web.NavigationCompleted += delegate(object s, CoreWebView2NavigationCompletedEventArgs a) { if (!a.IsSuccess && !opened) Fallback(); };
            using (var page = new StreamReader(Assembly.GetExecutingAssembly().GetManifestResourceStream("wizard.html"))) web.NavigateToString(page.ReadToEnd());
            // If the page has not sent "ready" within 12 seconds, or loading fails earlier, the
            // wizard closes with exit code 81.
            await Task.Delay(12000);
            if (!opened && !IsDisposed) Fallback();
        } catch (Exception) { if (!IsDisposed && !opened) Fallback(); }
    }

    void Fallback() {
        exitCode = 81;
        Close();
    }

    void Send(object data) {
        if (!IsDisposed && view.CoreWebView2 != null) view.CoreWebView2.PostWebMessageAsJson(json.Serialize(data));
    }

    void LocationInfo() {
        long free = Installation.Free(target);
        List<object> drives = new List<object>();
        foreach (DriveInfo drive in DriveInfo.GetDrives()) {
            try { if (drive.DriveType == DriveType.Fixed && drive.IsReady) drives.Add(new { root = drive.Name, free = drive.AvailableFreeSpace }); }
            catch (IOException) {} catch (UnauthorizedAccessException) {}
        }
        Send(new { kind = "location", folder = target, version = Product.Version, bytes = Product.Bytes, free = free, drives = drives, name = Product.Name });
    }

    /// <summary>
    /// Accepts messages only from the embedded page. Minimize and drag work at any time, and every
    /// other command is ignored during an install. Apart from "close" and "ready", commands wait
    /// until "ready" has set up the target. A non-string message or any failure is sent to the page
    /// as an error, or closes the wizard if it never opened.
    /// </summary>
    async void Receive(object sender, CoreWebView2WebMessageReceivedEventArgs e) {
        if (IsDisposed || e.Source != "about:blank") return;
        try {
            string command = e.TryGetWebMessageAsString();
            if (command == "minimize") { WindowState = FormWindowState.Minimized; return; }
            // Hands the mouse press to Windows as a title-bar drag so the borderless window can be
            // moved.
            if (command == "drag") { ReleaseCapture(); SendMessage(Handle, 0xA1, new IntPtr(2), IntPtr.Zero); return; }
            if (installing) return;
            if (command == "close") { Close(); return; }
            if (command == "ready" && !opened) {
                target = Installation.Recommend();
                LocationInfo();
                opened = true;
                return;
            }
            if (!opened) return;
            if (command == "launch" && completed) { string executable = Path.Combine(target, Product.Name + ".exe"); Process.Start(new ProcessStartInfo(executable) { WorkingDirectory = target, UseShellExecute = false }); Close(); return; }
            if (command.StartsWith("choose:", StringComparison.Ordinal) && !completed) {
                // Invalid input throws from Target, and Free throws for an unusable drive; in both
                // cases the previous target is kept and the page gets the error text.
                string selected = Installation.Target(command.Substring(7)); Installation.Free(selected); target = selected; LocationInfo(); return;
            }
            if (command == "browse" && !completed) {
                using (FolderBrowserDialog dialog = new FolderBrowserDialog()) {
                    dialog.Description = "选择 Work Bot 的安装位置，将使用独立的 Work Bot 子目录";
                    dialog.SelectedPath = Directory.Exists(target) ? target : Path.GetDirectoryName(target);
                    // The chosen folder is only reported to the page; target itself does not
                    // change here.
                    if (dialog.ShowDialog(this) == DialogResult.OK) Send(new { kind = "browse", folder = Installation.Target(dialog.SelectedPath) });
                }
                return;
            }
            if (command != "install" && command != "install-link" || completed) return;
            installing = true;
            try {
                // Installation runs off the UI thread, so each progress report is marshalled back
                // with BeginInvoke before it is posted to the page.
                await Task.Run(delegate() {
                    Installation.Run(target, command == "install-link", delegate(int value, string message) {
                        BeginInvoke(new Action(delegate() { Send(new { kind = "progress", value = value, message = message }); }));
                    });
                });
                // Only a verified install enables launch and sets exit code 0. A failure reaches
                // the outer catch as an error message, and the flag is cleared in both cases.
                completed = true;
                exitCode = 0;
                Send(new { kind = "done" });
            } finally { installing = false; }
        } catch (Exception exception) {
            if (!opened) { Fallback(); return; }
            Send(new { kind = "error", message = exception.Message });
        }
    }
}
