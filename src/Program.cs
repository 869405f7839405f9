/*
 * Installs the application from a package carried inside the running setup executable, either
 * silently from the command line or through a WPF window built in code. Main picks the mode: the
 * quiet switches call Install directly and turn success or failure into exit code 0 or 1, while
 * otherwise BuildWindow shows requirements, options and progress and runs Install on a worker
 * thread. Install checks requirements and the single-instance mutex, extracts the package into a
 * staging folder, swaps it with the live app folder and can roll that swap back, then writes
 * shortcuts and uninstall registry entries. The static flags RemoveLegacyPilot and Updating are
 * set before Install or BuildWindow reads them, and failures and the final result are appended to
 * a log in the temp folder.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Windows.Documents;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using Microsoft.Win32;
using PhotoPrint.Install;

namespace PhotoPrint.Setup;

internal static class Program
{
    /// <summary>
    /// Install truncates this file at the start of each run and Write appends to it, so after an
    /// attempt it holds that attempt's lines plus later ones.
    /// </summary>
    private static readonly string Log = Path.Combine(Path.GetTempPath(), "LorneNorProfessional-Setup.log");

    /// <summary>
    /// Install reads this after the new files are in place. Quiet mode clears it with --keep-rc,
    /// and the window overwrites it from the legacy checkbox.
    /// </summary>
    internal static bool RemoveLegacyPilot { get; set; } = true;

    [STAThread]
    public static int Main(string[] args)
    {
        // Failures are ignored, so setup still proceeds from whatever directory it was started in.
        try { Directory.SetCurrentDirectory(AppContext.BaseDirectory); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
        // /quiet and --quiet match in any case, but /S matches only exactly: "/QUIET" runs
        // silently, while "/s" opens the window.
        if (args.Any(a => a.Equals("/quiet", StringComparison.OrdinalIgnoreCase) || a.Equals("--quiet", StringComparison.OrdinalIgnoreCase) || a.Equals("/S", StringComparison.Ordinal)))
        {
            // The match is exact and case-sensitive, so "--KEEP-RC" has no effect.
            RemoveLegacyPilot = !args.Contains("--keep-rc");
            try
            {
                // With no progress sink, a null executable override (Install then reads
                // Environment.ProcessPath) and a token that is never cancelled.
                Install(!args.Contains("--no-desktop"), null, null, CancellationToken.None);
                return 0;
            }
            catch (Exception ex)
            {
                Write($"FAILED {ex}");
                return 1;
            }
        }

        // This must be set before BuildWindow, because it decides checkbox defaults and the
        // automatic start. --update has no effect in quiet mode.
        Updating = args.Contains("--update");
        return new Application().Run(BuildWindow());
    }

    private static Window BuildWindow()
    {
        var backgroundBrush = new SolidColorBrush(Color.FromRgb(0x28, 0x2B, 0x30));
        var foreground = Brushes.White;
        var yellow = new SolidColorBrush(Color.FromRgb(0xFF, 0xCC, 0x00));

        var panel = new StackPanel { Margin = new Thickness(24) };
        panel.Children.Add(new TextBlock { Text = Product.Name + " " + Product.Version, FontSize = 22, FontWeight = FontWeights.Bold, Foreground = foreground });
        if (Product.Notice.Length > 0)
        {
            panel.Children.Add(new TextBlock { Text = Product.Notice, Foreground = yellow, Margin = new Thickness(0, 6, 0, 0), TextWrapping = TextWrapping.Wrap });
        }
        panel.Children.Add(new TextBlock { Text = SetupText.S("System requirements", "Системни изисквания"), FontWeight = FontWeights.Bold, Foreground = foreground, Margin = new Thickness(0, 18, 0, 6) });
        // Evaluated once here for display only. Install evaluates the checks again and throws on
        // any blocking failure.
        var checks = Requirements.Evaluate(Product.Root);
        var blocked = false;
        foreach (var check in checks)
        {
            // There are three states: passed (✓), failed and blocking (✗), and failed but
            // non-blocking (!). The last is shown in yellow and does not disable Install.
            var mark = check.Passed ? "✓" : check.Blocking ? "✗" : "!";
            var brush = check.Passed ? Brushes.LightGreen : check.Blocking ? Brushes.OrangeRed : yellow;
            // Becomes true once any blocking check fails and stays true. It disables the Install
            // button, picks the status text and suppresses the automatic update start.
            blocked |= !check.Passed && check.Blocking;
            var row = new TextBlock { TextWrapping = TextWrapping.Wrap, Foreground = foreground, Margin = new Thickness(0, 2, 0, 2) };
            row.Inlines.Add(new Run(mark + "  ") { Foreground = brush, FontWeight = FontWeights.Bold });
            row.Inlines.Add(new Run(check.Name));
            row.Inlines.Add(new Run("  —  " + check.Detail) { Foreground = Brushes.LightGray });
            panel.Children.Add(row);
        }
        panel.Children.Add(new TextBlock { Text = SetupText.S("Install to: ", "Инсталиране в: ") + Product.Root + "\n" + SetupText.S("Orders and settings: ", "Поръчки и настройки: ") + Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), Product.StateFolder), Foreground = Brushes.LightGray, Margin = new Thickness(0, 14, 0, 8), TextWrapping = TextWrapping.Wrap });
        CheckBox desktop, legacy;
        panel.Children.Add(desktop = new CheckBox { Content = SetupText.S("Create a desktop shortcut", "Пряк път на работния плот"), IsChecked = !Updating || File.Exists(Path.Combine(Product.DesktopFolder, Product.Shortcut + ".lnk")), Foreground = foreground, Margin = new Thickness(0, 4, 0, 12) });
        panel.Children.Add(legacy = new CheckBox { Content = new TextBlock { Text = SetupText.S("Remove the earlier test version (" + Product.LegacyName + ") of this Windows account — orders and settings are kept", "Премахване на по-ранната тестова версия (" + Product.LegacyName + ") от този акаунт — поръчките и настройките се запазват"), TextWrapping = TextWrapping.Wrap, Foreground = foreground }, IsChecked = true, Margin = new Thickness(0, 0, 0, 12) });
        // Updates do not remove the legacy version unless the user checks the box again.
        if (Updating) { legacy.IsChecked = false; desktop.Visibility = Visibility.Collapsed; }
        ProgressBar bar;
        panel.Children.Add(bar = new ProgressBar { Height = 16, Minimum = 0, Maximum = 100, Margin = new Thickness(0, 0, 0, 8) });
        TextBlock status;
        panel.Children.Add(status = new TextBlock { Foreground = foreground, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 14), Text = blocked ? SetupText.S("This computer does not meet the minimum requirements (✗).", "Този компютър не отговаря на минималните изисквания (✗).") : SetupText.S("Ready to install.", "Готово за инсталиране.") });
        Button install, cancel;
        CheckBox launch;
        panel.Children.Add(new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Children =
            {
                (launch = new CheckBox { Content = SetupText.S("Start ", "Стартирай ") + Product.Name, IsChecked = true, Foreground = foreground, Visibility = Visibility.Collapsed, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 16, 0) }),
                (install = new Button { Content = SetupText.S("Install", "Инсталирай"), Width = 150, Height = 36, IsEnabled = !blocked, IsDefault = true }),
                (cancel = new Button { Content = SetupText.S("Cancel", "Отказ"), Width = 130, Height = 36, Margin = new Thickness(10, 0, 0, 0), IsCancel = true })
            }
        });

        var window = new Window
        {
            Title = Product.Name + " " + Product.Version + " — " + SetupText.S("Setup", "Инсталиране"),
            Width = 640,
            SizeToContent = SizeToContent.Height,
            ResizeMode = ResizeMode.NoResize,
            WindowStartupLocation = WindowStartupLocation.CenterScreen,
            Background = backgroundBrush,
            Content = panel
        };

        // busy keeps the window from closing while Install runs. done turns the Install button
        // into Finish, which can launch the app and then closes the window.
        bool busy = false, done = false;
        var cancellation = new CancellationTokenSource();
        // Cancelling Closing also blocks the title-bar close and Esc (the Cancel button has
        // IsCancel) during installation.
        window.Closing += (_, e) => { if (busy) e.Cancel = true; };
        cancel.Click += (_, _) => window.Close();
        // One handler serves both Install and, once done is set, Finish.
        install.Click += async (_, _) =>
        {
            if (done)
            {
                if (launch.IsChecked == true)
                {
                    try
                    {
                        LaunchAsUser(Product.Executable);
                    }
                    catch (Exception ex) { Write("launch " + ex.Message); }
                }
                window.Close();
                return;
            }

            busy = true;
            install.IsEnabled = false;
            cancel.IsEnabled = false;
            desktop.IsEnabled = false;
            // Progress is created on the UI thread, so reports from the Task.Run worker are posted
            // back to it and may update controls directly.
            var progress = new Progress<(double Value, string Text)>(p =>
            {
                bar.Value = p.Value;
                status.Text = p.Text;
            });
            // Checkbox values are read here on the UI thread, because the worker lambda must not
            // touch WPF controls.
            var withDesktop = desktop.IsChecked == true;
            RemoveLegacyPilot = legacy.IsChecked == true;
            legacy.IsEnabled = false;
            try
            {
                // Waits at most 60 seconds and returns without error on timeout. Install then
                // throws if the instance mutex still exists.
                if (Updating)
                    await Task.Run(() => WaitForProgramToClose(progress, TimeSpan.FromSeconds(60)));
                await Task.Run(() => Install(withDesktop, progress, null, cancellation.Token));
                // An update relaunches the app and closes without showing Finish. busy is cleared
                // first, because otherwise the Closing handler would cancel the close.
                if (Updating)
                {
                    try
                    {
                        LaunchAsUser(Product.Executable);
                    }
                    catch (Exception ex) { Write("launch " + ex.Message); }
                    busy = false;
                    window.Close();
                    return;
                }

                // The finally block re-enables the button, which now acts as Finish.
                done = true;
                bar.Value = 100;
                status.Text = SetupText.S("LorneNor Professional is installed. Start it from the Start menu" + (withDesktop ? " or the desktop" : "") + ".", "LorneNor Professional е инсталирана. Стартирайте я от менюто Старт" + (withDesktop ? " или от работния плот" : "") + ".");
                install.Content = SetupText.S("Finish", "Готово");
                launch.Visibility = Visibility.Visible;
                cancel.Visibility = Visibility.Collapsed;
            }
            catch (Exception ex)
            {
                // The window stays open so the user can retry or cancel. The finally block
                // re-enables Install, but the desktop and legacy boxes stay disabled.
                Write("FAILED " + ex);
                status.Text = SetupText.S("Installation did not complete: ", "Инсталирането не завърши: ") + ex.Message + "\n\n" + SetupText.S("Log: ", "Дневник: ") + Log;
                cancel.IsEnabled = true;
            }
            finally { busy = false; install.IsEnabled = true; }
        };
        // In update mode the Install click is raised once the window has first rendered, so the
        // update runs without user input.
        if (Updating && blocked is false)
        {
            window.ContentRendered += (_, _) => install.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
        }
        return window;
    }

    internal static bool Updating { get; set; }

    /// <summary>
    /// Polls every 500 ms until neither the instance mutex nor a process running from the app
    /// folder is found, or until the limit passes, and returns silently either way.
    /// </summary>
    internal static void WaitForProgramToClose(IProgress<(double Value, string Text)>? progress, TimeSpan limit)
    {
        progress?.Report((0, SetupText.S("Waiting for " + Product.Name + " to close…", "Изчакване " + Product.Name + " да се затвори…")));
        var deadline = DateTime.UtcNow + limit;
        while (DateTime.UtcNow < deadline)
        {
            // The application-wide mutex is the direct single-instance contract. As a
            // second guard, identify a process whose executable is inside this product.
            if (Mutex.TryOpenExisting(PackageExtraction.InstanceMutex, out var instance))
            {
                instance.Dispose();
                Thread.Sleep(500);
                continue;
            }

            // The process scan runs only once the mutex is gone.
            if (!RunningFromApp()) return;
            Thread.Sleep(500);
        }
    }

    private static bool RunningFromApp()
    {
        // The trailing backslash restricts the prefix match to files inside the folder: for an app
        // folder C:\P\app, the prefix C:\P\app\ does not match C:\P\app2\x.exe.
        var app = Path.GetFullPath(Product.App).TrimEnd('\\') + '\\';
        foreach (var process in Process.GetProcesses())
        {
            using (process)
            {
                try
                {
                    // MainModule throws for processes that cannot be inspected, such as those of
                    // other accounts or ones that have just exited. Those processes are skipped,
                    // not counted as running.
                    var path = process.MainModule?.FileName;
                    if (path is not null && path.StartsWith(app, StringComparison.OrdinalIgnoreCase)) return true;
                }
                catch (Win32Exception) { }
                catch (InvalidOperationException) { }
            }
        }
        return false;
    }

    /// <summary>
    /// With attempts 0 to 29, an IOException or UnauthorizedAccessException is caught, followed by
    /// a 500 ms sleep. At attempts 30 the filter fails and the exception propagates, which gives 31
    /// tries over about 15 seconds of waiting. Other exception types propagate immediately.
    /// </summary>
    private static void MoveDirectoryWithRetry(string from, string to)
    {
        var attempts = 0;
        for (; ; attempts++)
            try { Directory.Move(from, to); break; }
            catch (Exception ex) when ((ex is IOException or UnauthorizedAccessException) && attempts < 30)
            { Thread.Sleep(500); }
    }

    internal static void Install(bool desktopShortcut, IProgress<(double Value, string Text)>? progress, string? executable, CancellationToken token)
    {
        // Overwrites the log, so it starts fresh for this run.
        File.WriteAllText(Log, $"{DateTimeOffset.Now} {Product.Name} {Product.Version} setup{Environment.NewLine}");

        var blocking = Requirements.Evaluate(Product.Root).Where(c => c.Blocking && !c.Passed).ToArray();
        if (blocking.Length > 0)
            throw new InvalidOperationException(SetupText.S("Minimum requirements are not met: ", "Минималните изисквания не са изпълнени: ") +
                string.Join("; ", blocking.Select(c => c.Name + " (" + c.Detail + ")")));

        // An existing mutex means the app is still running, and Install refuses before changing
        // any file.
        if (Mutex.TryOpenExisting(PackageExtraction.InstanceMutex, out var mutex))
        {
            mutex.Dispose();
            throw new InvalidOperationException(SetupText.S("Close " + Product.Name + " in every Windows account, then run Setup again.", "Затворете " + Product.Name + " във всички акаунти на Windows и стартирайте инсталирането отново."));
        }

        var root = Product.Root;
        var marker = Path.Combine(root, Product.Marker);
        // A missing or empty root is adopted. A non-empty root without the marker is refused, so
        // folders that setup did not create are never overwritten.
        if (Directory.Exists(root) && !File.Exists(marker) && Directory.EnumerateFileSystemEntries(root).Any())
            throw new IOException(SetupText.S(root + " exists but was not created by this setup. No files were changed.", root + " съществува, но не е създадена от тази инсталация. Нищо не е променено."));

        Directory.CreateDirectory(root);
        // The marker is written before any other file, so a later run accepts this root even if
        // that run stops early.
        File.WriteAllText(marker, Product.Name);

        // Remove leftovers from an interrupted operation before creating a new one.
        foreach (var stale in Directory.EnumerateDirectories(root).Where(IsStaging))
            TryDeleteDirectory(stale);

        // A fixed name is safe here, because any leftover app.new was just deleted by the stale
        // cleanup.
        var staging = Path.Combine(root, "app.new");
        // The GUID makes the temp zip name unique, and the finally block deletes it whatever the
        // outcome.
        var temporary = Path.Combine(Path.GetTempPath(), "LorneNorProfessional-" + Guid.NewGuid().ToString("N") + ".zip");
        try
        {
            progress?.Report((0, SetupText.S("Checking the installation package…", "Проверка на инсталационния пакет…")));
            // Package checking is scaled to the first quarter of the bar: a reported 50 becomes
            // 12.5.
            Payload.Extract(executable ?? Environment.ProcessPath, temporary, new Progress<double>(p => progress?.Report((p * 0.25, SetupText.S("Checking the installation package…", "Проверка на инсталационния пакет…")))), token);

            progress?.Report((25, SetupText.S("Installing…", "Инсталиране…")));
            // Extraction maps to 25 plus 0.7 times its value: 50 becomes 60, and 100 becomes 95,
            // just below the 96 used for shortcuts.
            PackageExtraction.Extract(temporary, staging, new Progress<double>(p => progress?.Report((25 + p * 0.7, SetupText.S("Installing…", "Инсталиране…")))));

            // Checked before the live folder is touched, so a bad package leaves the installed
            // version intact.
            if (!File.Exists(Path.Combine(staging, Product.ExecutableFile))) throw new IOException(SetupText.S("The application executable is missing from the package.", "Програмата липсва в пакета."));

            var app = Product.App;
            // The live folder moves aside to a uniquely named app.old-* folder before staging
            // moves in. A failed delete of that backup is only logged, and the next run's stale
            // cleanup removes it.
            string? backup = null;
            if (Directory.Exists(app))
            {
                backup = Path.Combine(root, "app.old-" + Guid.NewGuid().ToString("N"));
                MoveDirectoryWithRetry(app, backup);
            }
            try { Directory.Move(staging, app); }
            // A failed swap puts the installed version back before staging is removed below.
            catch when (backup != null) { Directory.Move(backup, app); throw; }
            if (backup != null) TryDeleteDirectory(backup);
        }
        catch
        {
            // Runs on any failure, including a rolled-back swap, and removes the partial staging
            // folder before the exception is rethrown.
            TryDeleteDirectory(staging);
            throw;
        }
        finally
        {
            // Only IOException is swallowed here.
            try { File.Delete(temporary); } catch (IOException) { }
        }

        // Legacy removal happens only after the new version is in place.
        if (RemoveLegacyPilot) LegacyPaths.Remove();

        progress?.Report((96, SetupText.S("Creating shortcuts…", "Създаване на преки пътища…")));
        var start = Path.Combine(Product.ProgramsFolder, Product.Name);
        Directory.CreateDirectory(start);
        Shortcut(Path.Combine(start, Product.Name + ".lnk"), Product.Executable, "", Product.App);
        // Deletes uninstall links under both prefixes, so only the one created next remains,
        // whichever prefix SetupText.S returns.
        foreach (var prefix in UninstallShortcutPrefixes)
        {
            var old = Path.Combine(start, prefix + Product.Name + ".lnk");
            if (File.Exists(old)) File.Delete(old);
        }
        Shortcut(Path.Combine(start, SetupText.S("Uninstall ", "Деинсталиране на ") + Product.Name + ".lnk"), Product.Executable, "--uninstall", Product.App);
        Directory.CreateDirectory(Product.DesktopFolder);
        var desktopLink = Path.Combine(Product.DesktopFolder, Product.Name + ".lnk");
        // Clearing the option removes an existing desktop link rather than just skipping its
        // creation.
        if (desktopShortcut)
        {
            Shortcut(desktopLink, Product.Executable, "", Product.App);
        }
        else if (File.Exists(desktopLink)) File.Delete(desktopLink);

        // Opens the 64-bit registry view. Each install overwrites these values, so DisplayVersion
        // and InstallDate follow the latest run.
        using (var hive = RegistryKey.OpenBaseKey(Product.Hive, RegistryView.Registry64))
        using (var key = hive.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\" + Product.ProductCode))
        {
            key.SetValue("DisplayName", Product.Name);
            key.SetValue("DisplayVersion", Product.Version);
            key.SetValue("Publisher", Product.Name);
            key.SetValue("InstallLocation", root);
            key.SetValue("DisplayIcon", Product.Executable);
            key.SetValue("UninstallString", "\"" + Product.Executable + "\" --uninstall");
            key.SetValue("QuietUninstallString", "\"" + Product.Executable + "\" --uninstall --quiet");
            // Uses the local date in yyyyMMdd form.
            key.SetValue("InstallDate", DateTime.Now.ToString("yyyyMMdd"));
            key.SetValue("NoModify", 1, RegistryValueKind.DWord);
            key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
            // Sums the sizes of all files under the app folder and divides by 1024 to give KB. For
            // example, 5,242,880 bytes becomes 5120.
            key.SetValue("EstimatedSize", (int)(Directory.EnumerateFiles(Product.App, "*", SearchOption.AllDirectories).Sum(f => new FileInfo(f).Length) / 1024), RegistryValueKind.DWord);
        }

        using (var hive = RegistryKey.OpenBaseKey(Product.Hive, RegistryView.Registry64))
        using (var key = hive.CreateSubKey(Product.RegistryKey))
        {
            // FirstInstall is written only when absent, so updates keep the original UTC timestamp
            // (round-trip "O" format).
            if (key.GetValue("FirstInstall") == null)
                key.SetValue("FirstInstall", DateTime.UtcNow.ToString("O"));
        }

        progress?.Report((100, SetupText.S("Installed.", "Инсталирано.")));
        Write("Installed " + Product.App);
    }
    /// <summary>
    /// When a test root is set, legacy paths resolve under it instead of the current user's
    /// locations.
    /// </summary>
    internal static LegacyPilotPaths LegacyPaths => Product.TestRoot is null
        ? LegacyPilotPaths.CurrentUser
        : LegacyPilotPaths.Under(Product.TestRoot);

    internal static readonly string[] UninstallShortcutPrefixes =
    {
        "Uninstall ",
        "Деинсталиране на "
    };

    /// <summary>
    /// Builds a .lnk through the shell COM objects, using icon index 0 of the target. The COM
    /// object is released in finally, and the file's existence is checked afterwards because Save
    /// may not leave a file behind.
    /// </summary>
    internal static void Shortcut(string path, string target, string arguments, string directory)
    {
        var link = (ShellLink.IShellLinkW)new ShellLink.CShellLink();
        try
        {
            link.SetPath(target);
            link.SetArguments(arguments);
            link.SetWorkingDirectory(directory);
            link.SetIconLocation(target, 0);
            ((ShellLink.IPersistFile)link).Save(path, true);
        }
        finally
        {
            System.Runtime.InteropServices.Marshal.FinalReleaseComObject(link);
        }

        if (!File.Exists(path)) throw new IOException(SetupText.S("Unable to save shortcut \"" + path + "\".", "Прекият път „" + path + "“ не може да се запише."));
    }

    /// <summary>
    /// The exact name app.new, or the ordinal prefix app.old-, so other subfolders of the root are
    /// never deleted.
    /// </summary>
    private static bool IsStaging(string path)
    {
        var name = Path.GetFileName(path);
        return name == "app.new" || name.StartsWith("app.old-", StringComparison.Ordinal);
    }

    /// <summary>
    /// Only IO and access errors are swallowed, and they are logged so that cleanup never aborts an
    /// install. Other exceptions propagate.
    /// </summary>
    private static void TryDeleteDirectory(string path)
    {
        try { if (Directory.Exists(path)) Directory.Delete(path, true); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { Write("cleanup " + ex.Message); }
    }

    /// <summary>
    /// An IOException while logging is ignored, so logging alone cannot make setup fail.
    /// </summary>
    private static void Write(string line)
    {
        try { File.AppendAllText(Log, line + Environment.NewLine); }
        catch (IOException) { }
    }

    /// <summary>
    /// Starts the program by passing its quoted path to explorer.exe instead of starting the
    /// executable directly.
    /// </summary>
    private static void LaunchAsUser(string executable) =>
        Process.Start(new ProcessStartInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "explorer.exe"), "\"" + executable + "\"") { UseShellExecute = false });
}
