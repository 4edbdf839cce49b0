/*
 * Removes the chosen Office items one at a time and tallies the outcome. For each item, Run checks
 * for cancellation, raises ItemStarted, then either only logs (DryRun) or calls RemoveOne.
 * RemoveOne picks a removal method by ItemKind, and Interpret maps the exit code to the Ok, Failed
 * or Skipped counters and the reboot flag. An exception from one item counts as Failed, and the
 * loop moves on to the next.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace MiroLor
{
    internal class Remover
    {
        /// <summary>
        /// Raised on the thread that calls Run, with the zero-based index, before that item's log
        /// lines are written.
        /// </summary>
        public event Action<int, OfficeItem> ItemStarted;

        public bool DryRun;
        /// <summary>
        /// Volatile so a write from another thread is seen here. It is only read between items, so
        /// an uninstaller that is already running is not interrupted.
        /// </summary>
        public volatile bool CancelRequested;

        /// <summary>
        /// The counters accumulate across calls, because Run does not reset them.
        /// </summary>
        public int Ok;
        public int Failed;
        public int Skipped;
        public bool RebootRequired;

        public void Run(IList<OfficeItem> items)
        {
            Logger.Write(string.Format("Iniciando {0} de {1} item(ns){2}.",
                DryRun ? "SIMULAÇÃO" : "remoção", items.Count, DryRun ? " — nada será alterado" : string.Empty));

            for (int i = 0; i < items.Count; i++)
            {
                OfficeItem item = items[i];

                if (CancelRequested)
                {
                    Logger.Write("Cancelado pelo usuário. Itens restantes não foram tocados.");
                    // The current item and every item after it count as skipped: with 5 items and
                    // cancel seen at i = 2, Skipped grows by 3.
                    Skipped += items.Count - i;
                    break;
                }

                if (ItemStarted != null) ItemStarted(i, item);

                Logger.Write(string.Format("[{0}/{1}] {2} ({3})", i + 1, items.Count, item.Name, item.KindLabel));
                Logger.Write("    Método: " + item.Method);

                if (DryRun)
                {
                    Logger.Write("    Simulação: nenhuma ação executada.");
                    // In simulation each item counts as Ok, so the summary shows what would have
                    // been attempted.
                    Ok++;
                    continue;
                }

                try
                {
                    int code = RemoveOne(item);
                    Interpret(item, code);
                }
                catch (Exception ex)
                {
                    Failed++;
                    Logger.Write("    ERRO: " + ex.Message);
                }
            }

            Logger.Write(string.Format("Resumo: {0} concluído(s), {1} com erro, {2} não executado(s).{3}",
                Ok, Failed, Skipped, RebootRequired ? " Reinicialização necessária." : string.Empty));
        }

        private int RemoveOne(OfficeItem item)
        {
            switch (item.Kind)
            {
                case ItemKind.ClickToRun:
                {
                    string exe;
                    string rest;
                    OfficeScanner.SplitCommand(item.UninstallString, out exe, out rest);
                    // The program named in the uninstall string is checked before anything is
                    // started, so a missing Click-to-Run client gives a clear message.
                    if (!File.Exists(exe)) throw new FileNotFoundException("Desinstalador não encontrado: " + exe);

                    // Each option is appended only when it is absent, so a value already in the
                    // stored command takes precedence. Together they ask the Click-to-Run client
                    // to run without its UI and to close open Office apps.
                    if (rest.IndexOf("DisplayLevel", StringComparison.OrdinalIgnoreCase) < 0)
                        rest += " DisplayLevel=False";
                    if (rest.IndexOf("forceappshutdown", StringComparison.OrdinalIgnoreCase) < 0)
                        rest += " forceappshutdown=True";
                    return Exec(exe, rest, false);
                }

                case ItemKind.Msi:
                {
                    // The HHmmss timestamp and the product code without braces give each MSI run
                    // its own verbose log in the log folder. /qn runs silently, and /norestart
                    // leaves the reboot to the user, who learns of it through exit code 3010.
                    string log = Path.Combine(Logger.Dir, "msi-" + DateTime.Now.ToString("HHmmss") + "-" + item.Id.Trim('{', '}') + ".log");
                    return Exec("msiexec.exe", "/x " + item.Id + " /qn /norestart /l*v \"" + log + "\"", false);
                }

                case ItemKind.Store:
                {
                    string all = Program.IsAdmin ? " -AllUsers" : string.Empty;
                    // Single quotes are doubled because the id is placed inside a single-quoted
                    // PowerShell string.
                    string id = item.Id.Replace("'", "''");
                    // With admin rights, removal is first tried for all users, and if that throws
                    // it is retried for the current user only. A failure that ends in a non-zero
                    // exit with error text makes RunPowerShell throw. Otherwise 0 is returned as
                    // success.
                    string script = "$ErrorActionPreference='Stop'; try { Remove-AppxPackage -Package '" + id + "'" + all + " } catch { Remove-AppxPackage -Package '" + id + "' }";
                    OfficeScanner.RunPowerShell(script, 300000);
                    return 0;
                }

                // A Setup item runs its own uninstaller in a normal window through the shell, so
                // the user completes it. Its exit code is then interpreted like any other.
                default:
                {
                    string exe;
                    string rest;
                    OfficeScanner.SplitCommand(item.UninstallString, out exe, out rest);
                    Logger.Write("    Abrindo o desinstalador do Office — siga as instruções na janela dele.");
                    return Exec(exe, rest, true);
                }
            }
        }

        /// <summary>
        /// Waits at most 2 hours (7,200,000 ms) for the child and returns its exit code. Shell
        /// execution is used only for visible runs, and Process.Start may return null in that mode,
        /// which is turned into an error.
        /// </summary>
        private static int Exec(string exe, string args, bool visible)
        {
            Logger.Write("    Executando: \"" + exe + "\" " + args);

            ProcessStartInfo psi = new ProcessStartInfo();
            psi.FileName = exe;
            psi.Arguments = args;
            psi.UseShellExecute = visible;
            psi.CreateNoWindow = !visible;
            psi.WindowStyle = visible ? ProcessWindowStyle.Normal : ProcessWindowStyle.Hidden;

            using (Process p = Process.Start(psi))
            {
                if (p == null) throw new Exception("Não foi possível iniciar o desinstalador.");

                if (!p.WaitForExit(2 * 60 * 60 * 1000))
                {
                    throw new TimeoutException("O desinstalador não terminou em 2 horas.");
                }
                return p.ExitCode;
            }
        }

        /// <summary>
        /// The codes follow Windows Installer conventions: 3010 and 1641 mean success with a reboot
        /// needed or started, 1605 means the product is not installed, 1602 means the user
        /// cancelled, and 1618 means another installation is running. Any other non-zero code
        /// counts as Failed.
        /// </summary>
        private void Interpret(OfficeItem item, int code)
        {
            switch (code)
            {
                case 0:
                    Ok++;
                    Logger.Write("    OK (código 0).");
                    break;
                case 1641:
                case 3010:
                    Ok++;
                    RebootRequired = true;
                    Logger.Write("    OK — requer reiniciar o PC (código " + code + ").");
                    break;
                case 1605:
                    Ok++;
                    Logger.Write("    Já não estava instalado (código 1605).");
                    break;
                case 1602:
                    Skipped++;
                    Logger.Write("    Cancelado no desinstalador (código 1602).");
                    break;
                case 1618:
                    Failed++;
                    Logger.Write("    Outra instalação está em andamento (código 1618). Tente novamente depois.");
                    break;
                default:
                    Failed++;
                    Logger.Write("    Desinstalador retornou código " + code + ".");
                    break;
            }
        }
    }
}
