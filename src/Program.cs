/*
 * Entry point of the Windows Forms app: it records whether the process runs elevated, starts
 * logging, hooks both unhandled-exception sources, then runs MainForm. OfficeScanner and Remover
 * read IsAdmin to decide whether to add -AllUsers for Store packages. Fatal logs every unexpected
 * exception and shows at most one error box at a time.
 */
using System;
using System.Security.Principal;
using System.Threading;
using System.Windows.Forms;

namespace MiroLor
{
    internal static class Program
    {
        public static bool IsAdmin;
        private static int _fatalShown;

        [STAThread]
        private static void Main(string[] args)
        {
            // Set before anything else so later scans see the final value. Any failure inside
            // CheckAdmin counts as not admin.
            IsAdmin = CheckAdmin();
            // Logger.Init runs before the handlers are attached, because Fatal writes to the log
            // and shows Logger.FilePath.
            Logger.Init();

            AppDomain.CurrentDomain.UnhandledException += delegate(object s, UnhandledExceptionEventArgs e)
            {
                Fatal(e.ExceptionObject as Exception);
            };
            Application.ThreadException += delegate(object s, ThreadExceptionEventArgs e)
            {
                Fatal(e.Exception);
            };

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            try
            {
                Application.Run(new MainForm());
            }
            catch (Exception ex)
            {
                Fatal(ex);
            }
        }

        private static bool CheckAdmin()
        {
            try
            {
                using (WindowsIdentity identity = WindowsIdentity.GetCurrent())
                {
                    WindowsPrincipal principal = new WindowsPrincipal(identity);
                    return principal.IsInRole(WindowsBuiltInRole.Administrator);
                }
            }
            catch
            {
                return false;
            }
        }

        private static void Fatal(Exception ex)
        {
            Logger.Write("ERRO INESPERADO: " + ex);
            // Interlocked.Exchange lets only the first concurrent caller show the box, so errors
            // raised while it is open are only logged. Resetting the flag to 0 after the box
            // closes lets a later error show a new box.
            if (Interlocked.Exchange(ref _fatalShown, 1) == 1) return;
            MessageBox.Show(
                "Ocorreu um erro inesperado:\n\n" + (ex != null ? ex.Message : "desconhecido") +
                "\n\nDetalhes foram gravados no log:\n" + Logger.FilePath,
                BuildInfo.Name, MessageBoxButtons.OK, MessageBoxIcon.Error);
            _fatalShown = 0;
        }
    }
}
