// Stand-in for the King Project installer engine, which KingSetup embeds as the resource
// KingProjectInstallerEngine.exe. It takes the same switches, puts a copy of itself in the chosen
// folder as the launcher's plain stand-in, makes the shortcuts that were asked for and records the
// folder where KingSetup looks for a previous install. A release embeds the real engine instead.
namespace InstallerEngine;

using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Win32;

internal static class Program
{
    private const string ProductId = @"KingProject.MTA";

    private static int Main(string[] args)
    {
        // Each switch is its name before the first '=' and its value after it.
        Dictionary<string, string> switches = new(StringComparer.OrdinalIgnoreCase);
        foreach (string arg in args)
        {
            int equals = arg.IndexOf('=');
            switches[equals < 0 ? arg : arg.Substring(0, equals)] = equals < 0 ? string.Empty : arg.Substring(equals + 1);
        }

        // Started with no /DIR, as the installed launcher is, there is nothing to install.
        if (!switches.TryGetValue("/DIR", out string? directory))
        {
            return 0;
        }

        switches.TryGetValue("/LOG", out string? log);
        try
        {
            Directory.CreateDirectory(directory);
            string launcher = Path.Combine(directory, "KingProjectLauncher.exe");
            File.Copy(typeof(Program).Assembly.Location, launcher, true);
            Log(log, "Launcher: " + launcher);
            switches.TryGetValue("/TASKS", out string? tasks);
            foreach (string task in (tasks ?? string.Empty).Split(','))
            {
                string? folder = task switch
                {
                    "desktopicon" => Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                    // The per-user Start menu's Programs folder, spelled out because Mono has no name for it.
                    "startmenu" => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Microsoft", "Windows", "Start Menu", "Programs"),
                    _ => null,
                };
                if (folder is null)
                {
                    continue;
                }

                Directory.CreateDirectory(folder);
                string shortcut = Path.Combine(folder, "King Project.url");
                File.WriteAllText(shortcut, "[InternetShortcut]\r\nURL=" + new Uri(launcher).AbsoluteUri + "\r\n");
                Log(log, "Shortcut: " + shortcut);
            }

            // Recorded with a trailing separator, as the real engine does; KingSetup trims it.
            string location = directory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\" + ProductId + @"_is1"))
            {
                key.SetValue("InstallLocation", location);
            }

            Log(log, "InstallLocation: " + location);
            return 0;
        }
        catch (Exception ex)
        {
            Log(log, "Error: " + ex.Message);
            return 1;
        }
    }

    private static void Log(string? log, string message)
    {
        if (log is not null)
        {
            File.AppendAllText(log, message + Environment.NewLine);
        }
    }
}
