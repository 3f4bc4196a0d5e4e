/*
 * Runs a setup window that picks an install folder, extracts an installer engine embedded in the
 * assembly to a temporary folder, runs it silently with the chosen folder and shortcut tasks, and
 * can then start the launcher. The constructor reads any earlier install location from the current
 * user's uninstall registry key. That location sets the default folder, and ValidateDirectory
 * accepts no other folder. Install_Click validates the folder, sets the installing flag, awaits
 * RunInstallerAsync and closes the window. While the flag is set, repeated clicks return at once
 * and Window_Closing cancels closing; failures reach the user as IOException messages in a message
 * box.
 */
namespace KingSetup;

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Win32;

/// <summary>
/// Interaction logic for MainWindow.xaml.
/// </summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// Default leaf folder name, also used under local app data for a copied failure log;
    /// Browse_Click appends it to chosen folders.
    /// </summary>
    private const string ProductFolder = "King Project";

    /// <summary>
    /// Combined with the _is1 suffix to form the uninstall registry key name in
    /// FindPreviousInstall.
    /// </summary>
    private const string ProductId = @"KingProject.MTA";

    /// <summary>
    /// Earlier install location without a trailing separator, or null if none; compared
    /// case-insensitively with the validated folder.
    /// </summary>
    private readonly string? previousDirectory;

    /// <summary>
    /// True while the engine runs, so a second click returns early and closing is blocked.
    /// </summary>
    private bool installing;

    public MainWindow()
    {
        this.InitializeComponent();
        this.previousDirectory = FindPreviousInstall();
        if (this.previousDirectory is not null)
        {
            this.OpenLauncher.Content = "Открыть лаунчер после установки";
        }

        // Without an earlier install the default is the Programs\King Project folder under local
        // app data.
        this.FolderPath.Text = this.previousDirectory ??
            Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Programs",
                ProductFolder);
    }

    private static string? FindPreviousInstall()
    {
        using RegistryKey? key = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\" + ProductId + @"_is1");
        // Null when the key is missing or the value is not a non-blank string; D:\Games\King
        // Project\ becomes D:\Games\King Project, matching the trimmed form ValidateDirectory
        // returns.
        return key?.GetValue("InstallLocation") is string location && !string.IsNullOrWhiteSpace(location) ? Path.TrimEndingDirectorySeparator(location) : null;
    }

    private void Advanced_Click(object sender, RoutedEventArgs e)
    {
        bool open = this.AdvancedPanel.Visibility is not Visibility.Visible;
        this.AdvancedPanel.Visibility = open ? Visibility.Visible : Visibility.Collapsed;
        this.AdvancedButton.Content = open ? "Дополнительные настройки  ▴" : "Дополнительные настройки  ▾";
    }

    private async void Install_Click(object sender, RoutedEventArgs e)
    {
        if (this.installing)
        {
            return;
        }

        string destination;
        try
        {
            // Validation throws before any control is disabled, so a bad folder only produces a
            // message box.
            destination = this.ValidateDirectory(this.FolderPath.Text);
            // Joined with commas for the engine; an empty list yields "/TASKS=" with nothing after
            // it.
            List<string> tasks = [];
            if (this.DesktopShortcut.IsChecked == true)
            {
                tasks.Add("desktopicon");
            }

            if (this.StartShortcut.IsChecked == true)
            {
                tasks.Add("startmenu");
            }

            // Set before the await so re-entry and Window_Closing see it for the whole run.
            this.installing = true;
            this.InstallButton.IsEnabled = false;
            this.AdvancedButton.IsEnabled = false;
            this.Progress.Visibility = Visibility.Visible;
            this.ShowStatus("Копирую файлы King Project…");
            await RunInstallerAsync(destination, tasks);
            if (this.OpenLauncher.IsChecked == true)
            {
                foreach (Process p in Process.GetProcessesByName("KingProjectLauncher"))
                {
                    p.Dispose();
                }

                string exe = Path.Combine(destination, "KingProjectLauncher.exe");
                // A missing launcher file becomes an IOException, which the catch block shows like
                // an install error, leaving the window open.
                Process? launcher = File.Exists(exe) ? Process.Start(new ProcessStartInfo(exe) { WorkingDirectory = destination, UseShellExecute = false }) : null;
                if (launcher is null)
                {
                    throw new IOException("Установка завершена, но лаунчер не найден. Проверьте папку установки.");
                }
            }

            // Cleared before Close, because Window_Closing would otherwise cancel the close.
            this.installing = false;
            this.Close();
        }
        catch (Exception ex)
        {
            // Restores the form so the user can change the folder and retry.
            this.installing = false;
            this.InstallButton.IsEnabled = true;
            this.AdvancedButton.IsEnabled = true;
            this.Progress.Visibility = Visibility.Hidden;
            MessageBox.Show(
                ex.Message,
                "King Project",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }
    }

    private static async Task RunInstallerAsync(string destination, IReadOnlyCollection<string> tasks)
    {
        // A new temporary subdirectory on each run keeps the CreateNew mode below from colliding
        // with an older engine file.
        string staging = Directory.CreateTempSubdirectory("KingProjectSetup-").FullName;
        string backend = Path.Combine(staging, "InstallerEngine.exe");
        string log = Path.Combine(staging, "setup.log");
        try
        {
            // A null resource stream means the engine is absent and becomes an IOException.
            await using (Stream source = typeof(MainWindow).Assembly.GetManifestResourceStream("KingProjectInstallerEngine.exe")
                ?? throw new IOException("В установщике отсутствует пакет King Project."))
            {
                // The file is closed when this block ends, before the engine process starts.
                await using FileStream output = new(backend, FileMode.CreateNew, FileAccess.Write, FileShare.None, 128 * 1024, useAsync: true);
                await source.CopyToAsync(output);
            }

            ProcessStartInfo psi = new(backend)
            {
                WorkingDirectory = staging,
                UseShellExecute = false,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden,
            };
            string[] arguments = [
                "/VERYSILENT", "/SUPPRESSMSGBOXES", "/NORESTART", "/CURRENTUSER",
                "/DIR=" + destination, "/TASKS=" + string.Join(',', tasks), "/LOG=" + log ];
            // ArgumentList quotes each entry, so a destination containing spaces stays one
            // argument.
            foreach (string argument in arguments)
            {
                psi.ArgumentList.Add(argument);
            }

            using Process setup = Process.Start(psi) ?? throw new IOException("Не удалось запустить установку.");
            await setup.WaitForExitAsync();
            // Success needs both exit code zero and the launcher file present in the destination.
            if (setup.ExitCode == 0 && File.Exists(Path.Combine(destination, "KingProjectLauncher.exe")))
            {
                return;
            }

            // The log is copied out before the finally block deletes it, so the message can name a
            // lasting path; an earlier copy is overwritten.
            if (File.Exists(log))
            {
                string copy = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), ProductFolder, "Setup.log");
                Directory.CreateDirectory(Path.GetDirectoryName(copy)!);
                File.Copy(log, copy, true);
                throw new IOException("Установка не завершилась. Проверьте папку и свободное место. Журнал: " + copy);
            }

            // Without a log, only the exit code is reported.
            throw new IOException($"Установка не завершилась (код {setup.ExitCode}).");
        }
        finally
        {
            // Cleanup is best effort: delete errors are swallowed so they don't replace the result
            // or the exception already thrown.
            foreach (string path in new[] { backend, log })
            {
                try
                {
                    File.Delete(path);
                }
                catch (IOException)
                {
                }
                catch (UnauthorizedAccessException)
                {
                }
            }

            try
            {
                // Without recursion this removes the staging folder only when it is empty.
                Directory.Delete(staging);
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
        }
    }

    private void Browse_Click(object sender, RoutedEventArgs e)
    {
        string current = this.FolderPath.Text.Trim();
        OpenFolderDialog folderDialog = new() { Title = "Выберите диск или папку для King Project" };
        // The dialog starts in the current folder only if that folder already exists.
        if (Directory.Exists(current))
        {
            folderDialog.InitialDirectory = current;
        }

        if (folderDialog.ShowDialog(this) != true)
        {
            return;
        }

        string selected = Path.TrimEndingDirectorySeparator(folderDialog.FolderName);
        // Picking D:\Games gives D:\Games\King Project; picking a folder already named King
        // Project keeps it unchanged.
        this.FolderPath.Text = Path.GetFileName(selected).Equals(ProductFolder, StringComparison.OrdinalIgnoreCase)
            ? selected
            : Path.Combine(selected, ProductFolder);
    }

    private string ValidateDirectory(string input)
    {
        string path = input.Trim();
        // Rejects relative paths and UNC paths that start with two backslashes.
        if (!Path.IsPathFullyQualified(path) || path.StartsWith(@"\\", StringComparison.Ordinal))
        {
            throw new IOException("Выберите папку на локальном диске, например D:\\Games\\King Project.");
        }

        path = Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
        // A drive root such as D:\ keeps its separator after trimming and equals its own root, so
        // it is rejected.
        if (string.Equals(path, Path.GetPathRoot(path), StringComparison.OrdinalIgnoreCase))
        {
            throw new IOException("Укажите отдельную папку для King Project внутри диска.");
        }

        // Once installed, only the registered folder is accepted, ignoring case.
        if (this.previousDirectory is not null && !string.Equals(this.previousDirectory, path, StringComparison.OrdinalIgnoreCase))
        {
            throw new IOException("King Project уже установлен. Для установки в другую папку сначала удалите текущую установку через Windows.");
        }

        // A fresh install needs a missing or empty folder; reinstalling into the registered folder
        // skips this check.
        if (this.previousDirectory is null && Directory.Exists(path) && Directory.EnumerateFileSystemEntries(path).Any())
        {
            throw new IOException("Выберите новую или пустую папку для King Project.");
        }

        return path;
    }

    private void ShowStatus(string message)
    {
        this.StatusText.Text = message;
        this.StatusText.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Closing is cancelled while an install is in progress.
    /// </summary>
    private void Window_Closing(object sender, CancelEventArgs e) => e.Cancel = this.installing;
}
