/*
 * The main window lists the Office installations found by OfficeScanner, each with a checkbox, and
 * removes the checked ones through a Remover. Scanning and removal both run on thread-pool threads
 * and post their results back with BeginInvoke. Log lines reach the bottom list box the same way,
 * through Logger.LineWritten. After every removal run the window scans again, so the list always
 * reflects the current state. SetRunning locks the controls for the length of a run, and Cancel is
 * the only button that works during it.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace MiroLor
{
    internal class MainForm : Form
    {
        private readonly ListView _list = new ListView();
        private readonly CheckBox _dryRun = new CheckBox();
        private readonly Button _remove = new Button();
        private readonly Button _cancel = new Button();
        private readonly Button _about = new Button();
        private readonly Label _status = new Label();
        private readonly ListBox _log = new ListBox();
        /// <summary>
        /// Null until the first removal starts; Cancel is enabled only inside SetRunning(true), so
        /// the handler below never sees it null.
        /// </summary>
        private Remover _remover;

        public MainForm()
        {
            Text = BuildInfo.Name + " " + BuildInfo.Version;
            ClientSize = new Size(760, 520);

            _list.Dock = DockStyle.Fill;
            _list.View = View.Details;
            _list.CheckBoxes = true;
            _list.FullRowSelect = true;
            _list.Columns.Add("Nome", 420);
            _list.Columns.Add("Versão", 140);
            _list.Columns.Add("Tipo", 170);

            FlowLayoutPanel bar = new FlowLayoutPanel();
            bar.Dock = DockStyle.Bottom;
            bar.Height = 34;
            _dryRun.Text = "Modo simulação";
            _dryRun.AutoSize = true;
            _remove.Text = "Remover marcados";
            _remove.AutoSize = true;
            _cancel.Text = "Cancelar";
            _cancel.Enabled = false;
            _about.Text = "Sobre";
            _status.AutoSize = true;
            _status.Padding = new Padding(0, 6, 0, 0);
            bar.Controls.AddRange(new Control[] { _dryRun, _remove, _cancel, _about, _status });

            _log.Dock = DockStyle.Bottom;
            _log.Height = 200;
            _log.HorizontalScrollbar = true;

            Controls.Add(_list);
            Controls.Add(bar);
            Controls.Add(_log);

            // LineWritten fires on whichever thread wrote the line, often a pool thread holding
            // the logger lock, so the line is posted to the UI thread. Setting TopIndex to the
            // index Add returns scrolls to the newest line.
            Action<string> showLine = delegate(string line)
            {
                BeginInvoke((MethodInvoker)delegate { _log.TopIndex = _log.Items.Add(line); });
            };
            // Subscribing here rather than in the constructor means BeginInvoke is called only
            // after the window handle exists.
            Load += delegate
            {
                Logger.LineWritten += showLine;
                Scan();
            };
            // The event is static, so without this a closed form would keep receiving lines.
            FormClosed += delegate { Logger.LineWritten -= showLine; };

            _remove.Click += delegate { RemoveChecked(); };
            _cancel.Click += delegate
            {
                // Remover only reads this flag; disabling the button makes a second click
                // impossible.
                _remover.CancelRequested = true;
                _cancel.Enabled = false;
            };
            _about.Click += delegate
            {
                MessageBox.Show(string.Format("{0} {1} ({2})\n{3}\n\n{4}", BuildInfo.Name, BuildInfo.Version,
                    BuildInfo.Date, BuildInfo.Site, BuildInfo.Changelog), "Sobre", MessageBoxButtons.OK, MessageBoxIcon.Information);
            };
        }

        private void Scan()
        {
            // Re-enabled only when results arrive, so no removal can start on a list that is being
            // rebuilt.
            _remove.Enabled = false;
            _status.Text = "Procurando instalações do Office...";
            ThreadPool.QueueUserWorkItem(delegate
            {
                List<OfficeItem> items = OfficeScanner.Scan();
                BeginInvoke((MethodInvoker)delegate
                {
                    _list.Items.Clear();
                    foreach (OfficeItem item in items)
                    {
                        ListViewItem row = new ListViewItem(new string[] { item.Name, item.Version, item.KindLabel });
                        row.Tag = item;
                        _list.Items.Add(row);
                    }
                    _status.Text = items.Count == 0
                        ? "Nenhuma instalação do Office encontrada."
                        : items.Count + " instalação(ões) do Office encontrada(s).";
                    // With 4 results the status reads "4 instalação(ões) do Office
                    // encontrada(s).", the text the UI test waits for in the log.
                    Logger.Write(_status.Text);
                    _remove.Enabled = true;
                });
            });
        }

        /// <summary>
        /// Collects the checked rows, asks for confirmation with each item's Method, and then runs
        /// the removal off the UI thread.
        /// </summary>
        private void RemoveChecked()
        {
            List<OfficeItem> items = new List<OfficeItem>();
            foreach (ListViewItem row in _list.CheckedItems) items.Add((OfficeItem)row.Tag);
            if (items.Count == 0)
            {
                MessageBox.Show("Nenhum item marcado.", BuildInfo.Name, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            bool dryRun = _dryRun.Checked;
            StringBuilder text = new StringBuilder(dryRun ? "Simular a remoção de:\n\n" : "Remover:\n\n");
            foreach (OfficeItem item in items) text.Append("- " + item.Name + "\n    " + item.Method + "\n");
            // Open Office programs are named only when the run is real, since a simulation does
            // not close them.
            List<string> running = OfficeScanner.RunningOfficeApps();
            if (!dryRun && running.Count > 0)
                text.Append("\nProgramas do Office abertos, que serão fechados: " + string.Join(", ", running.ToArray()) + "\n");
            text.Append("\nContinuar?");
            if (MessageBox.Show(text.ToString(), BuildInfo.Name, MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
                return;

            // Each run gets a fresh Remover, so the Ok, Failed and Skipped counters start at zero.
            // ItemStarted passes a zero-based index: the first of 3 items shows "[1/3] name".
            Remover remover = new Remover();
            remover.DryRun = dryRun;
            remover.ItemStarted += delegate(int i, OfficeItem item)
            {
                BeginInvoke((MethodInvoker)delegate { _status.Text = string.Format("[{0}/{1}] {2}", i + 1, items.Count, item.Name); });
            };
            _remover = remover;
            SetRunning(true);
            ThreadPool.QueueUserWorkItem(delegate
            {
                remover.Run(items);
                BeginInvoke((MethodInvoker)delegate
                {
                    SetRunning(false);
                    MessageBox.Show(string.Format("Concluído(s): {0}\nCom erro: {1}\nNão executado(s): {2}\n{3}\nLog: {4}",
                        remover.Ok, remover.Failed, remover.Skipped,
                        remover.RebootRequired ? "Reinicie o PC para concluir a remoção.\n" : string.Empty, Logger.FilePath),
                        BuildInfo.Name, MessageBoxButtons.OK, remover.Failed > 0 ? MessageBoxIcon.Warning : MessageBoxIcon.Information);
                    // The rescan refreshes the list after the removal.
                    Scan();
                });
            });
        }

        /// <summary>
        /// Also used to end a run; the Remove button enabled here stays enabled until the next Scan
        /// disables it.
        /// </summary>
        private void SetRunning(bool running)
        {
            _list.Enabled = !running;
            _dryRun.Enabled = !running;
            _remove.Enabled = !running;
            _cancel.Enabled = running;
        }
    }
}
