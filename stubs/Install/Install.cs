/*
 * Stand-in for the real install.exe payload, which is not part of this project. It installs the
 * launcher as built, launch.cjs and the node.exe host script, and records the folder where the
 * wizard and the next setup read it. With /S the folder is the rest of the command line after
 * /D=; without /S it is the default per-user folder.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using Microsoft.Win32;

internal static class Install
{
    [DllImport("libc")] static extern int chmod(string path, int mode);

    static int Main(string[] args)
    {
        try
        {
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", Product.Name);
            if (Array.IndexOf(args, "/S") >= 0)
            {
                int d = Array.FindIndex(args, delegate(string a) { return a.StartsWith("/D="); });
                if (d < 0) throw new ArgumentException("/S needs /D=<folder>");
                folder = String.Join(" ", args, d, args.Length - d).Substring(3);
            }
            foreach (string name in new[] { "Work Bot.exe", "launch.cjs", "base/resources/bin/workbot-node/node.exe" })
            {
                string file = Path.Combine(folder, name);
                Directory.CreateDirectory(Path.GetDirectoryName(file));
                using (Stream resource = Assembly.GetExecutingAssembly().GetManifestResourceStream(name))
                using (FileStream output = File.Create(file))
                    resource.CopyTo(output);
                chmod(file, 493); // rwxr-xr-x
            }
            Registry.SetValue("HKEY_CURRENT_USER\\Software\\" + Product.Id, "InstallLocation", folder);
            return 0;
        }
        catch (Exception e)
        {
            Console.Error.WriteLine(e.Message);
            return 1;
        }
    }
}
