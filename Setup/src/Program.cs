/*
 * Main admits one run per session via a named mutex, extracts embedded resources into a fresh temp
 * folder and returns the exit code of the child it runs. With /S only install.exe runs, given the
 * raw remaining command line; otherwise install.exe runs only after the wizard exits with 81. The
 * folder is deleted afterwards with retries.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

internal static class Bootstrap
{
  private static void Extract(string directory, string name)
  {
    // CreateNew throws if the file already exists; the resource name doubles as the file name.
    using (var resource = Assembly.GetExecutingAssembly().GetManifestResourceStream(name))
    using (var file = new FileStream(Path.Combine(directory, name), FileMode.CreateNew, FileAccess.Write))
      resource.CopyTo(file, 1024 * 1024);
  }
  private static int Run(string directory, string name, string args)
  {
    var start = new ProcessStartInfo(Path.Combine(directory, name), args) { UseShellExecute = false, WorkingDirectory = directory };
    using (var process = Process.Start(start))
    {
      process.WaitForExit();
      return process.ExitCode;
    }
  }
  private static void Clean(DirectoryInfo dir)
  {
    // Reparse-point directories are not entered, so a link's target is never emptied.
    if ((dir.Attributes & FileAttributes.ReparsePoint) != 0) return;
    foreach (var item in dir.EnumerateFileSystemInfos())
    {
      var sub = item as DirectoryInfo;
      if (sub != null) Clean(sub); else item.Delete();
    }
    dir.Delete();
  }
  [STAThread]
  private static int Main(string[] args)
  {
    bool silent = Array.Exists(args, delegate(string a) { return a.Equals("/S", StringComparison.OrdinalIgnoreCase); });
    bool created;
    // The creator owns the mutex until the using block ends, after cleanup has finished.
    using (var mutex = new Mutex(true, @"Local\WorkBotWizard-" + Product.Id, out created))
    {
      if (!created) return 1618;
      string directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Temp", "WorkBotSetup-" + Guid.NewGuid().ToString("N"));
      try
      {
        Directory.CreateDirectory(directory);
        Extract(directory, "install.exe");
        if (silent)
        {
          string line = Environment.CommandLine;
          // Skips the program path: "\"C:\a b\setup.exe\" /S /D=x" splits at the closing quote and
          // forwards "/S /D=x" with its quoting intact.
          int boundary = line[0] == '"' ? line.IndexOf('"', 1) : line.IndexOf(' ');
          return Run(directory, "install.exe", line.Substring(boundary + 1).TrimStart());
        }
        foreach (var name in new[] { "Wizard.exe", "Microsoft.Web.WebView2.Core.dll", "Microsoft.Web.WebView2.WinForms.dll", "WebView2Loader.dll", "LICENSE.txt", "NOTICE.txt" })
          Extract(directory, name);
        int wizard = Run(directory, "Wizard.exe", "");
        return wizard == 81 ? Run(directory, "install.exe", "") : wizard;
      }
      catch (Exception e)
      {
        if (!silent) MessageBox.Show("无法准备安装文件，请检查磁盘空间和目录权限。\n" + e.Message, Product.Name);
        return 1;
      }
      finally
      {
        // Children may still hold files briefly, so there are up to twelve attempts 250 ms apart;
        // other exception types propagate.
        for (int attempt = 0; attempt < 12; attempt++)
        {
          try { Clean(new DirectoryInfo(directory)); break; }
          catch (IOException) { Thread.Sleep(250); }
          catch (UnauthorizedAccessException) { Thread.Sleep(250); }
        }
      }
    }
  }
}
