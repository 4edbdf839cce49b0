/*
 * Runs OfficeScanner, Remover and the main window against seeded uninstall entries and a fake
 * package file. The static constructor sets up the environment once: it puts stubs first on PATH,
 * points the registry and package variables into a per-process temp folder, and redirects and
 * starts the logger. Each test calls Seed first, so every test starts from the same seven registry
 * entries and two package lines. Expected is the sorted "Name|Kind" list that a scan should return
 * from that seed. Checks on the log read only the part written after a recorded offset, because
 * all the tests share one log file.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace MiroLor.Tests
{
    // Runs MiroLor's own code on a Mono registry and a Store package list of its own, with stubs/ on PATH.
    public class MiroLorTests
    {
        private const string UninstallPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
        /// <summary>
        /// The process id in the name keeps concurrent test processes from sharing a registry or a
        /// log.
        /// </summary>
        private static readonly string Temp = Path.Combine(Path.GetTempPath(), "mirolor-tests-" + Process.GetCurrentProcess().Id);
        private static readonly string Stubs;
        private static readonly string Packages = Path.Combine(Temp, "appx-packages.txt");

        static MiroLorTests()
        {
            // Walks up parent folders from the test binary until it finds one that contains stubs;
            // if none does, the loop never ends.
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(dir, "stubs"))) dir = Path.GetDirectoryName(dir.TrimEnd('/'));
            Stubs = Path.Combine(dir, "stubs");
            // Putting stubs first on PATH makes the stub executables win over any real ones with
            // the same name.
            Environment.SetEnvironmentVariable("PATH", Stubs + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Temp, "registry"));
            Environment.SetEnvironmentVariable("APPX_PACKAGES", Packages);
            // Must come before Init, which creates the folder and names the file from Dir.
            Logger.Dir = Path.Combine(Temp, "logs");
            Logger.Init();
        }

        /// <summary>
        /// Already in ordinal order and in the same "Name|Kind" form that Describe produces, so it
        /// compares directly with Describe's output.
        /// </summary>
        private static readonly string[] Expected = new string[]
        {
            "Microsoft 365 Apps para Grandes Empresas - pt-br|ClickToRun",
            "Microsoft Office Professional Plus 2010|Msi",
            "Microsoft Office Professional Plus 2013|Setup",
            "Microsoft.Office.Desktop (Microsoft Store)|Store",
        };

        private static void Seed()
        {
            // The false argument allows the delete to succeed when the key does not exist yet, as
            // on the first run.
            Registry.LocalMachine.DeleteSubKeyTree(UninstallPath, false);
            using (RegistryKey root = Registry.LocalMachine.CreateSubKey(UninstallPath))
            {
                // Of these seven entries, only the first three should appear after a scan; the
                // entries with ParentKeyName, with SystemComponent 1, with a non-Microsoft
                // publisher, and the database engine are expected to be left out.
                Entry(root, "O365ProPlusRetail - pt-br", "Microsoft 365 Apps para Grandes Empresas - pt-br", "\"" + Stubs +
                    "/OfficeClickToRun.exe\" scenario=install scenariosubtype=ARP productstoremove=O365ProPlusRetail.16_pt-br_x-none");
                Entry(root, "{90140000-0011-0000-0000-0000000FF1CE}", "Microsoft Office Professional Plus 2010",
                    "MsiExec.exe /X{90140000-0011-0000-0000-0000000FF1CE}", "WindowsInstaller", 1);
                Entry(root, "Office15.PROPLUS", "Microsoft Office Professional Plus 2013",
                    "\"" + Stubs + "/setup.exe\" /uninstall PROPLUS /dll OSETUPUI.DLL");
                Entry(root, "{90140000-0011-0000-0000-0000000FF1CE}_Office14.PROPLUS_{6B3AAB5D-F4A4-4F8F-9A3B-8F1E2D1F6B7A}",
                    "Microsoft Office 2010 Service Pack 2", "msiexec /package x", "ParentKeyName", "Office14.PROPLUS");
                Entry(root, "{90140000-002C-0416-0000-0000000FF1CE}", "Microsoft Office Proofing (Portuguese (Brazil)) 2010",
                    "MsiExec.exe /X{90140000-002C-0416-0000-0000000FF1CE}", "SystemComponent", 1);
                Entry(root, "ContosoOfficeTools", "Microsoft Office Tools", "C:\\Contoso\\uninstall.exe", "Publisher", "Contoso");
                Entry(root, "{90160000-00D1-0416-0000-0000000FF1CE}", "Microsoft Access database engine 2016 (Portuguese (Brazil))",
                    "MsiExec.exe /X{90160000-00D1-0416-0000-0000000FF1CE}");
            }
            // Of the two packages, only the first is expected to appear, as the Store item.
            File.WriteAllText(Packages, "Microsoft.Office.Desktop_16051.18129.20158.0_x86__8wekyb3d8bbwe\n" +
                "Microsoft.WindowsCalculator_11.2405.2.0_x64__8wekyb3d8bbwe\n");
        }

        /// <summary>
        /// The extra values are name/value pairs; an odd count throws. They are written after the
        /// defaults, so a pair named Publisher overrides the default one.
        /// </summary>
        private static void Entry(RegistryKey root, string key, string name, string uninstall, params object[] values)
        {
            using (RegistryKey sub = root.CreateSubKey(key))
            {
                sub.SetValue("DisplayName", name);
                sub.SetValue("DisplayVersion", "16.0.1");
                sub.SetValue("Publisher", "Microsoft Corporation");
                sub.SetValue("UninstallString", uninstall);
                for (int i = 0; i < values.Length; i += 2) sub.SetValue((string)values[i], values[i + 1]);
            }
        }

        private static List<string> Describe(IEnumerable<OfficeItem> items)
        {
            List<string> names = new List<string>();
            foreach (OfficeItem item in items) names.Add(item.Name + "|" + item.Kind);
            // Sorting makes the comparison independent of the order the scan returns.
            names.Sort(StringComparer.Ordinal);
            return names;
        }

        private static string LogSince(int start)
        {
            // start is the file length recorded before the action, so only the lines written since
            // then are returned.
            return File.ReadAllText(Logger.FilePath).Substring(start);
        }

        [Fact]
        public void ScanFindsEachKindAndDropsWhatTheFiltersExclude()
        {
            Seed();
            Assert.Equal(Expected, Describe(OfficeScanner.Scan()));
        }

        [Fact]
        public void ProgramOpensTheWindowThatListsWhatTheScanFound()
        {
            Seed();
            // Main is private and static, so reflection is needed to call it; Windows Forms needs
            // an STA thread.
            Thread ui = new Thread(delegate()
            {
                typeof(Program).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { new string[0] });
            });
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();

            const string Found = "4 instalação(ões) do Office encontrada(s).";
            List<string> rows = new List<string>();
            string log = string.Empty;
            Form form = null;
            // Polls every 100 ms for up to 300 rounds, about 30 seconds, until the window's log
            // list box shows the scan result.
            for (int wait = 0; wait < 300 && !log.Contains(Found); wait++)
            {
                Thread.Sleep(100);
                if (form == null && Application.OpenForms.Count > 0) form = Application.OpenForms[0];
                // Invoke cannot run before the form has a handle, so the test keeps waiting until
                // one exists.
                if (form == null || !form.IsHandleCreated) continue;
                form.Invoke((MethodInvoker)delegate
                {
                    rows.Clear();
                    foreach (Control control in form.Controls)
                    {
                        if (control is ListBox) log = string.Join("\n", ((ListBox)control).Items.Cast<string>());
                        if (!(control is ListView)) continue;
                        foreach (ListViewItem row in ((ListView)control).Items) rows.Add(row.Text + "|" + ((OfficeItem)row.Tag).Kind);
                    }
                });
            }
            Assert.NotNull(form);
            // Closing the form lets Main return, so the UI thread can end within the 10-second
            // Join.
            form.Invoke((MethodInvoker)delegate { form.Close(); });
            Assert.True(ui.Join(10000));

            rows.Sort(StringComparer.Ordinal);
            Assert.Equal(Expected, rows);
            Assert.Contains(BuildInfo.Name, form.Text);
            Assert.Contains(Found, log);
        }

        [Fact]
        public void SimulationLogsEachItemWithItsMethodAndChangesNothing()
        {
            Seed();
            // Takes the first two scan results; in dry-run mode both count as Ok, the next scan
            // still matches Expected, and nothing is logged as running.
            List<OfficeItem> items = OfficeScanner.Scan().GetRange(0, 2);
            int start = File.ReadAllText(Logger.FilePath).Length;
            Remover remover = new Remover();
            remover.DryRun = true;
            remover.Run(items);

            Assert.Equal(2, remover.Ok);
            Assert.Equal(Expected, Describe(OfficeScanner.Scan()));
            string log = LogSince(start);
            foreach (OfficeItem item in items) Assert.Contains(item.Name + " (" + item.KindLabel + ")", log);
            foreach (OfficeItem item in items) Assert.Contains("Método: " + item.Method, log);
            Assert.DoesNotContain("Executando", log);
        }

        [Fact]
        public void CancelBetweenItemsSkipsTheRest()
        {
            Seed();
            List<OfficeItem> items = OfficeScanner.Scan();
            Remover remover = new Remover();
            // Setting the flag when the first item starts lets that item finish and skips the
            // rest: with 4 items, Ok is 1, Skipped is 3, and 3 remain.
            remover.ItemStarted += delegate(int i, OfficeItem item) { remover.CancelRequested = true; };
            remover.Run(items);

            Assert.Equal(1, remover.Ok);
            Assert.Equal(items.Count - 1, remover.Skipped);
            Assert.Equal(items.Count - 1, OfficeScanner.Scan().Count);
        }

        [Fact]
        public void RemovalOfEachKindLeavesNothingForTheNextScan()
        {
            Seed();
            Remover remover = new Remover();
            remover.Run(OfficeScanner.Scan());

            Assert.Equal(4, remover.Ok);
            Assert.Equal(0, remover.Failed);
            Assert.Empty(OfficeScanner.Scan());
        }

        [Fact]
        public void RemovingItemsAlreadyGoneCountsThemFailedAndLogsWhy()
        {
            Seed();
            List<OfficeItem> items = OfficeScanner.Scan();
            // The scan ran first, so the items still exist in memory while their uninstall entries
            // and packages are gone, and all 4 are expected to fail.
            Registry.LocalMachine.DeleteSubKeyTree(UninstallPath);
            File.WriteAllText(Packages, string.Empty);
            int start = File.ReadAllText(Logger.FilePath).Length;
            Remover remover = new Remover();
            remover.Run(items);

            Assert.Equal(4, remover.Failed);
            string log = LogSince(start);
            Assert.Contains("Desinstalador retornou código 1.", log);
            Assert.Contains("ERRO: Remove-AppxPackage : o pacote Microsoft.Office.Desktop_16051.18129.20158.0_x86__8wekyb3d8bbwe não está instalado.", log);
        }

        [Fact]
        public void RunningOfficeAppsNamesAnOpenWord()
        {
            Directory.CreateDirectory(Temp);
            string word = Path.Combine(Temp, "WINWORD");
            // A copy of sleep named WINWORD runs for 30 seconds, and the scan is expected to
            // report it as "WINWORD.EXE".
            File.Copy("/bin/sleep", word, true);
            using (Process process = Process.Start(word, "30"))
            {
                try
                {
                    Assert.Contains("WINWORD.EXE", OfficeScanner.RunningOfficeApps());
                }
                finally
                {
                    // Killing the process in finally keeps it from outliving a failed assertion.
                    process.Kill();
                }
            }
        }
    }
}
