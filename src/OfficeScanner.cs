/*
 * Finds installed Office products and provides the process helpers that removal depends on. Scan
 * reads the machine-wide Uninstall registry key in the 64-bit and 32-bit views, then lists Store
 * packages through PowerShell. All sources share one case-insensitive seen set, so an entry found
 * twice is returned once. Registry entries are filtered by publisher and by the Include and
 * Exclude name patterns, then classified as Click-to-Run, MSI or Setup from their uninstall
 * command and key name. Remover calls RunPowerShell to remove Store packages and SplitCommand to
 * split stored uninstall commands into program and arguments.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace MiroLor
{
    internal static class OfficeScanner
    {
        public static List<OfficeItem> Scan()
        {
            List<OfficeItem> items = new List<OfficeItem>();
            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // On a 32-bit OS the loop stops after the first pass, so only one view is read. A
            // failure in one view is logged, and the other view is still tried.
            foreach (RegistryView view in new RegistryView[] { RegistryView.Registry64, RegistryView.Registry32 })
            {
                try
                {
                    ScanUninstallKey(RegistryHive.LocalMachine, view, items, seen);
                }
                catch (Exception ex)
                {
                    Logger.Write("Aviso: não foi possível ler o registro (" + view + "): " + ex.Message);
                }
                if (!Environment.Is64BitOperatingSystem) break;
            }

            // A failure in the Store lookup (PowerShell missing, a timeout or error text) is
            // logged, and the registry results are still returned.
            try
            {
                ScanStore(items, seen);
            }
            catch (Exception ex)
            {
                Logger.Write("Aviso: não foi possível consultar a Microsoft Store: " + ex.Message);
            }

            return items;
        }

        /// <summary>
        /// The pattern is anchored at the start of DisplayName, so a name must begin with Microsoft
        /// Office/365, a Microsoft app name, or Office 14/15/16 Click-to-Run. The \b stops a match
        /// such as "Microsoft WordPad", because d and P leave no word boundary between them.
        /// </summary>
        private static readonly Regex Include = new Regex(
            @"^Microsoft (Office|365)\b|^Microsoft (Word|Excel|PowerPoint|Outlook|Access|Publisher|OneNote|Visio|Project|InfoPath|Lync|SharePoint Designer|Skype for Business)\b|^Office 1[456] Click-to-Run",
            RegexOptions.IgnoreCase);

        /// <summary>
        /// Applied after Include and matched anywhere in the name, so runtimes, viewers, interop
        /// and similar companion entries are dropped even when they start with an Office name. For
        /// example, "Microsoft Access database engine 2016" passes Include but matches "Access
        /// database engine" here.
        /// </summary>
        private static readonly Regex Exclude = new Regex(
            @"Access (database|Runtime) engine|Database Engine|Interop|Primary Interop|Visual Studio|Visual C\+\+|\.NET|OneDrive|Teams|Edge|SQL Server|Report Viewer|Web Components|Office Tool|Office Online Server|Viewer|Compatibility Pack|File Validation|Proofing Tools Kit|Live Add-in|Outlook Connector|Office Hub",
            RegexOptions.IgnoreCase);

        private static void ScanUninstallKey(RegistryHive hive, RegistryView view, List<OfficeItem> items, HashSet<string> seen)
        {
            using (RegistryKey baseKey = RegistryKey.OpenBaseKey(hive, view))
            using (RegistryKey root = baseKey.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall"))
            {
                if (root == null) return;

                foreach (string name in root.GetSubKeyNames())
                {
                    using (RegistryKey sub = root.OpenSubKey(name))
                    {
                        if (sub == null) continue;

                        string display = (sub.GetValue("DisplayName") as string ?? string.Empty).Trim();
                        string publisher = sub.GetValue("Publisher") as string ?? string.Empty;
                        string uninstall = (sub.GetValue("UninstallString") as string ?? string.Empty).Trim();
                        object sysComponent = sub.GetValue("SystemComponent");
                        object winInstaller = sub.GetValue("WindowsInstaller");
                        string parent = sub.GetValue("ParentKeyName") as string;

                        // An entry without a name or an uninstall command can't be shown or run.
                        // SystemComponent=1 marks an entry hidden from the system's program list,
                        // and a ParentKeyName marks a child of another entry.
                        if (display.Length == 0 || uninstall.Length == 0) continue;
                        if (sysComponent is int && (int)sysComponent == 1) continue;
                        if (!string.IsNullOrEmpty(parent)) continue;
                        // The publisher test is a substring check, so "Microsoft Corporation"
                        // passes. A missing Publisher becomes empty and fails.
                        if (publisher.IndexOf("Microsoft", StringComparison.OrdinalIgnoreCase) < 0) continue;
                        if (!Include.IsMatch(display) || Exclude.IsMatch(display)) continue;
                        // HashSet.Add returns false for a DisplayName already taken in either
                        // view, so only the first occurrence is kept.
                        if (!seen.Add(display)) continue;

                        OfficeItem item = new OfficeItem();
                        item.Name = display;
                        item.Version = sub.GetValue("DisplayVersion") as string ?? string.Empty;
                        item.Id = name;
                        item.UninstallString = uninstall;

                        // An uninstall command that mentions OfficeClickToRun.exe wins over any
                        // MSI marker. Otherwise, WindowsInstaller=1 or a braced 36-character key
                        // name marks the entry as MSI.
                        if (uninstall.IndexOf("OfficeClickToRun.exe", StringComparison.OrdinalIgnoreCase) >= 0)
                            item.Kind = ItemKind.ClickToRun;
                        else if ((winInstaller is int && (int)winInstaller == 1) || Regex.IsMatch(name, @"^\{[0-9A-Fa-f\-]{36}\}$"))
                            item.Kind = ItemKind.Msi;
                        else
                            item.Kind = ItemKind.Setup;

                        // msiexec /x is given the key name, so an MSI item keeps that kind only
                        // when its key name is itself a braced GUID. A WindowsInstaller entry
                        // under any other key name becomes Setup and runs its own uninstall
                        // command.
                        if (item.Kind == ItemKind.Msi && !Regex.IsMatch(name, @"^\{[0-9A-Fa-f\-]{36}\}$"))
                            item.Kind = ItemKind.Setup;

                        items.Add(item);
                    }
                }
            }
        }

        private static readonly Regex StoreInclude = new Regex(
            @"^Microsoft\.Office\.(Desktop|OneNote|Excel|Word|PowerPoint|Outlook)",
            RegexOptions.IgnoreCase);

        private static void ScanStore(List<OfficeItem> items, HashSet<string> seen)
        {
            // Without admin rights, Get-AppxPackage lists only the current user's packages,
            // because -AllUsers needs elevation.
            string all = Program.IsAdmin ? " -AllUsers" : string.Empty;
            // Each package becomes one "Name|PackageFullName|Version" line, which the loop below
            // splits on '|'.
            string script = "Get-AppxPackage" + all + " | ForEach-Object { $_.Name + '|' + $_.PackageFullName + '|' + $_.Version }";
            string output = RunPowerShell(script, 60000);

            foreach (string line in output.Split(new char[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] parts = line.Split('|');
                if (parts.Length < 3) continue;
                if (!StoreInclude.IsMatch(parts[0])) continue;
                // Store items are deduplicated by full package name in the same set as the
                // registry display names. Id keeps that full name so Remove-AppxPackage can be
                // given it later.
                if (!seen.Add(parts[1])) continue;

                OfficeItem item = new OfficeItem();
                item.Kind = ItemKind.Store;
                item.Name = parts[0] + " (Microsoft Store)";
                item.Version = parts[2];
                item.Id = parts[1];
                items.Add(item);
            }
        }

        /// <summary>
        /// Runs a script in a hidden PowerShell process and returns its standard output. It throws
        /// when PowerShell can't start, when it runs past timeoutMs, or when it exits non-zero with
        /// error text, in which case only the first line of that text becomes the message. A
        /// non-zero exit with empty stderr still returns the output.
        /// </summary>
        public static string RunPowerShell(string script, int timeoutMs)
        {
            // -EncodedCommand expects Base64 of UTF-16LE text, which Encoding.Unicode produces, so
            // the script needs no command-line quoting. The prefix makes PowerShell write UTF-8 to
            // match StandardOutputEncoding.
            string encoded = Convert.ToBase64String(Encoding.Unicode.GetBytes(
                "[Console]::OutputEncoding=[Text.Encoding]::UTF8;" + script));

            ProcessStartInfo psi = new ProcessStartInfo();
            psi.FileName = "powershell.exe";
            psi.Arguments = "-NoProfile -NonInteractive -ExecutionPolicy Bypass -EncodedCommand " + encoded;
            psi.UseShellExecute = false;
            psi.CreateNoWindow = true;
            psi.RedirectStandardOutput = true;
            psi.RedirectStandardError = true;
            psi.StandardOutputEncoding = Encoding.UTF8;

            Process p;
            try
            {
                p = Process.Start(psi);
            }
            catch (Win32Exception)
            {
                throw new Exception("powershell.exe não encontrado.");
            }

            using (p)
            {
                // Standard error is drained asynchronously while standard output is read
                // synchronously, so neither redirected pipe can fill up and block the child while
                // the other is being read.
                System.Threading.Tasks.Task<string> errTask = p.StandardError.ReadToEndAsync();
                string output = p.StandardOutput.ReadToEnd();

                if (!p.WaitForExit(timeoutMs))
                {
                    try { p.Kill(); } catch { }
                    throw new TimeoutException("PowerShell não respondeu a tempo.");
                }

                string err = errTask.Result.Trim();
                if (p.ExitCode != 0 && err.Length > 0)
                    throw new Exception(err.Split('\n')[0].Trim());

                return output;
            }
        }

        /// <summary>
        /// Splits a stored uninstall command into program path and arguments. A leading quote ends
        /// at the next quote: "C:\x y\setup.exe" /uninstall gives exe C:\x y\setup.exe and args
        /// /uninstall, and with no closing quote the whole string minus its quotes becomes the
        /// path. Unquoted text is cut after the first ".exe", so spaces inside the path survive.
        /// Failing that, it is split at the first space.
        /// </summary>
        public static void SplitCommand(string cmd, out string exe, out string args)
        {
            cmd = cmd.Trim();
            if (cmd.StartsWith("\""))
            {
                int end = cmd.IndexOf('"', 1);
                exe = end > 0 ? cmd.Substring(1, end - 1) : cmd.Trim('"');
                args = end > 0 ? cmd.Substring(end + 1).Trim() : string.Empty;
                return;
            }
            // The test is dot > 0, so a command that begins with ".exe" falls through to the space
            // split.
            int dot = cmd.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
            if (dot > 0)
            {
                exe = cmd.Substring(0, dot + 4);
                args = cmd.Substring(dot + 4).Trim();
                return;
            }
            int sp = cmd.IndexOf(' ');
            exe = sp > 0 ? cmd.Substring(0, sp) : cmd;
            args = sp > 0 ? cmd.Substring(sp + 1) : string.Empty;
        }

        /// <summary>
        /// Process names are given without an extension, as GetProcessesByName expects. Each one
        /// found running is reported with ".EXE" appended.
        /// </summary>
        private static readonly string[] OfficeProcesses = new string[] { "WINWORD", "EXCEL", "POWERPNT", "OUTLOOK", "MSACCESS", "MSPUB", "ONENOTE", "VISIO", "WINPROJ", "lync" };

        public static List<string> RunningOfficeApps()
        {
            List<string> names = new List<string>();
            foreach (string n in OfficeProcesses)
            {
                if (Process.GetProcessesByName(n).Length > 0) names.Add(n + ".EXE");
            }
            return names;
        }
    }
}
