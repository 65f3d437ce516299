/*
 * Runs a PowerShell helper script kept beside the executable and passes it a workbench root
 * directory, then shows a message box if the launch fails. Main takes the root from a pointer file
 * next to the executable, or uses the executable's own folder if that file is absent. It validates
 * the root, starts powershell.exe, and waits for the helper to exit. Trace appends timestamped
 * lines to a log under local app data and swallows its own errors, so logging can never break a
 * launch. Any failure returns exit code 1.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;

internal static class WebsiteLauncher
{
    private static void Trace(string message)
    {
        try
        {
            // The LOCALAPPDATA environment variable is tried first, with the special-folder lookup
            // as a fallback when it is unset.
            var root = Path.Combine(Environment.GetEnvironmentVariable("LOCALAPPDATA") ?? Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "QuaveTroWebsiteConnector");
            Directory.CreateDirectory(root);
            File.AppendAllText(Path.Combine(root, "website-launcher-native.log"), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + message + Environment.NewLine);
        }
        catch { }
    }

    [STAThread]
    private static int Main()
    {
        Trace("invoked");
        try
        {
            var appDir = AppDomain.CurrentDomain.BaseDirectory;
            var pointer = Path.Combine(appDir, "workbench-root.txt");
            var workbenchRoot = File.Exists(pointer) ? File.ReadAllText(pointer).Trim() : appDir;
            // The root is placed inside a quoted command-line argument, so quotes and line breaks
            // are rejected here. Relative paths are rejected as well.
            if (!Path.IsPathRooted(workbenchRoot) || workbenchRoot.IndexOf('"') >= 0 || workbenchRoot.IndexOf('\n') >= 0 || workbenchRoot.IndexOf('\r') >= 0)
            {
                throw new InvalidOperationException("Invalid workbench installation path.");
            }
            workbenchRoot = Path.GetFullPath(workbenchRoot);
            var helper = Path.Combine(appDir, "open-workbench.ps1");
            if (!Directory.Exists(workbenchRoot) || !File.Exists(helper))
            {
                throw new FileNotFoundException("Run the website connection setup again.");
            }

            // A trailing backslash would escape the closing quote, so it is doubled. For example,
            // C:\Work\ is passed as C:\Work\\ and still parses as C:\Work\.
            var rootArgument = workbenchRoot.EndsWith("\\") ? workbenchRoot + "\\" : workbenchRoot;
            var powershell = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "WindowsPowerShell", "v1.0", "powershell.exe");
            var psi = new ProcessStartInfo(powershell,
                "-NoProfile -ExecutionPolicy Bypass -WindowStyle Hidden -File \"" + helper + "\" -WorkbenchRoot \"" + rootArgument + "\"")
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardError = true,
            };
            using (var process = Process.Start(psi))
            {
                Trace("helper-started");
                // Standard error is read while waiting, so a helper that fills the pipe doesn't block.
                var errorRead = process.StandardError.ReadToEndAsync();
                // After 60 seconds the launcher stops waiting and returns success, leaving the
                // helper running.
                if (!process.WaitForExit(60000))
                {
                    return 0;
                }
                var error = errorRead.Result;
                Trace("helper-exit=" + process.ExitCode);
                if (process.ExitCode != 0)
                {
                    // At most the first 4000 characters of standard error reach the message box.
                    throw new InvalidOperationException(error.Length == 0 ? "The workbench launcher failed." : error.Substring(0, Math.Min(error.Length, 4000)));
                }
            }
            return 0;
        }
        catch (Exception ex)
        {
            Trace("failed: " + ex.Message);
            MessageBox.Show(ex.Message, "Garronix Workbench", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 1;
        }
    }
}
