/*
 * Runs network checks and repairs from a Windows Forms window through swappable delegates (Check,
 * Repair, Undo, Reset), which default to RecoveryService and WinsockRepair methods. Every button
 * that changes or checks anything goes through Run. Run locks the controls, executes the delegate
 * on a thread-pool task, and writes the returned text into the Report box, either replacing it or
 * appending to it. The busy flag blocks overlapping operations and closing the window.
 * restartPending is set only from a Winsock reset result, and once set it keeps the reset button
 * disabled and changes the final status message.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.ComponentModel;
using System.Text;
using System.Windows.Forms;
using System.Threading.Tasks;

public sealed class RecoveryWindow : Form
{
    public readonly Button CheckButton;
    public readonly Button RepairButton, UndoButton, SaveButton, CopyButton;
    public readonly Button WinsockButton;
    public readonly Button AdminButton;
    public readonly CheckBox Proxy = new CheckBox(), Dns = new CheckBox(), Firewall = new CheckBox(), Adapters = new CheckBox(), WinHttp = new CheckBox();
    public readonly TextBox Report;
    public readonly Label Status;
    public readonly TextBox CustomHost;
    /// <summary>
    /// Invoked with the custom host text inside Task.Run, so any replacement runs off the UI thread
    /// and must not touch controls.
    /// </summary>
    public Func<string, string> Check = RecoveryService.Check;
    public Func<RepairOptions, string> Repair = RecoveryService.Repair;
    public Func<string> Undo = RecoveryService.UndoProxy;
    /// <summary>
    /// The RestartRequired flag of the returned ResetResult becomes restartPending.
    /// </summary>
    public Func<ResetResult> Reset = WinsockRepair.Run;
    readonly ProgressBar progress;
    /// <summary>
    /// Nothing here ever clears restartPending, so after a reset that requires a restart it stays
    /// true for the life of the window.
    /// </summary>
    bool busy, restartPending;
    /// <summary>
    /// When true, the administrator relaunch does nothing and the proxy-undo button skips both its
    /// prompt and the Undo call.
    /// </summary>
    public bool Testing;
    /// <summary>
    /// Assigned in the constructor to a Yes/No dialog. It can be replaced so that RunReset can
    /// proceed without a dialog.
    /// </summary>
    public Func<bool> ConfirmReset;

    public RecoveryWindow()
    {
        Text = "DorreTix Network Recovery 1.3";
        ClientSize = new Size(980, 740);
        MinimumSize = new Size(900, 700);
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = Color.FromArgb(14, 14, 26);
        ForeColor = Color.FromArgb(234, 230, 250);
        Font = new Font("Segoe UI", 10F);
        // If extracting the icon fails, the form silently keeps its default icon.
        try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
        // Nine rows, added below in the same order as the row indexes used in Controls.Add. Only
        // row 4, the report, is percentage-sized, so it takes all the remaining height.
        TableLayoutPanel root = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(24), ColumnCount = 1, RowCount = 9 };
        Controls.Add(root);
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 44)); root.RowStyles.Add(new RowStyle(SizeType.Absolute, 52));
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 62)); root.RowStyles.Add(new RowStyle(SizeType.Absolute, 150));
        root.RowStyles.Add(new RowStyle(SizeType.Percent, 100)); root.RowStyles.Add(new RowStyle(SizeType.Absolute, 12));
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 52)); root.RowStyles.Add(new RowStyle(SizeType.Absolute, 46));
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 30));
        root.Controls.Add(new Label { Text = "Проверка сети и подключения", Font = new Font("Segoe UI", 22, FontStyle.Bold), Dock = DockStyle.Fill }, 0, 0);
        root.Controls.Add(new Label { Text = "HTTPS · DNS · системный TLS · маршруты · конечные точки DorreTix\r\nПроверка ничего не меняет. В CLI: run-check, run-repair, run-reset.", Dock = DockStyle.Fill, ForeColor = Color.FromArgb(173, 169, 197) }, 0, 1);
        Status = new Label { Text = "Начните с «Проверить», затем нажмите «Проверить и выполнить выбранное».", Dock = DockStyle.Fill, Padding = new Padding(14), BackColor = Color.FromArgb(34, 25, 52), ForeColor = Color.FromArgb(220, 188, 255) };
        root.Controls.Add(Status, 0, 2);
        TableLayoutPanel options = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 4, Padding = new Padding(0, 10, 0, 0) };
        options.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50)); options.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        Proxy.Text = "Сбросить локальный прокси"; Dns.Text = "Очистить DNS-кеш"; Firewall.Text = "Удалить правила блокировки DorreTix (требуется администратор)";
        Adapters.Text = "Удалить маршруты и сетевой интерфейс DorreTix (требуется администратор)"; WinHttp.Text = "Сбросить прокси WinHTTP (требуется администратор)";
        // All five repair options start selected.
        Proxy.Checked = Dns.Checked = Firewall.Checked = Adapters.Checked = WinHttp.Checked = true;
        foreach (CheckBox box in new[] { Proxy, Dns, Firewall, Adapters, WinHttp }) { box.Dock = DockStyle.Fill; box.AutoSize = true; box.Margin = new Padding(0, 0, 6, 0); }
        // WinHttp spans both columns so its long label has the full width.
        options.Controls.Add(Proxy, 0, 0); options.Controls.Add(Dns, 1, 0); options.Controls.Add(Firewall, 0, 1); options.Controls.Add(Adapters, 1, 1); options.Controls.Add(WinHttp, 0, 2); options.SetColumnSpan(WinHttp, 2);
        options.Controls.Add(new Label { Text = "Дополнительный сайт (домен, необязательно)", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft }, 0, 3);
        CustomHost = new TextBox { Dock = DockStyle.Fill, BackColor = Color.FromArgb(24, 23, 38), ForeColor = ForeColor, BorderStyle = BorderStyle.FixedSingle };
        options.Controls.Add(CustomHost, 1, 3); root.Controls.Add(options, 0, 3);
        Report = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, WordWrap = false, Dock = DockStyle.Fill, BackColor = Color.FromArgb(9, 10, 18), ForeColor = Color.FromArgb(218, 218, 233), BorderStyle = BorderStyle.FixedSingle, Font = new Font("Consolas", 9) };
        root.Controls.Add(Report, 0, 4);
        progress = new ProgressBar { Dock = DockStyle.Fill, Style = ProgressBarStyle.Marquee, Visible = false }; root.Controls.Add(progress, 0, 5);
        FlowLayoutPanel actions = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false, Padding = new Padding(0, 10, 0, 0) }; root.Controls.Add(actions, 0, 6);
        FlowLayoutPanel utility = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false, Padding = new Padding(0, 5, 0, 0) }; root.Controls.Add(utility, 0, 7);
        CheckButton = new Button { Text = "Проверить" }; RepairButton = new Button { Text = "Проверить и выполнить выбранное" };
        WinsockButton = new Button { Text = "Сброс Winsock…" };
        AdminButton = new Button { Text = "Запуск от администратора" };
        CopyButton = new Button { Text = "Копировать" }; SaveButton = new Button { Text = "Сохранить TXT" }; UndoButton = new Button { Text = "Команда возврата прокси" };
        // Check, Repair and Winsock buttons go into the first flow row; the rest go into the
        // utility row.
        foreach (Button b in new[] { CheckButton, RepairButton, WinsockButton, AdminButton, CopyButton, SaveButton, UndoButton })
        {
            b.AutoSize = true; b.Height = 34; b.Padding = new Padding(8, 0, 8, 0); b.FlatStyle = FlatStyle.Flat; b.FlatAppearance.BorderColor = Color.FromArgb(106, 76, 140); b.BackColor = Color.FromArgb(41, 29, 60); b.ForeColor = ForeColor; b.Margin = new Padding(0, 0, 8, 0);
            (b == CheckButton || b == RepairButton || b == WinsockButton ? actions : utility).Controls.Add(b);
        }
        // The elevation button is hidden when the process already runs as administrator.
        RepairButton.BackColor = Color.FromArgb(133, 76, 189); AdminButton.Visible = !RecoveryService.IsAdministrator();
        root.Controls.Add(new Label { Text = "Сброс Winsock выполняется отдельно. После сброса требуется ручная перезагрузка. Отчёт отправляется только вами.", Dock = DockStyle.Fill, ForeColor = Color.FromArgb(142, 138, 166), Font = new Font("Segoe UI", 9) }, 0, 8);

        // Button2 makes No the default, so pressing Enter does not start a reset.
        ConfirmReset = () => MessageBox.Show(this, WinsockRepair.Warning,
            "Сброс Winsock — нужна перезагрузка", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) == DialogResult.Yes;
        // Handlers are fire-and-forget; failures of the operation itself are caught inside Run.
        CheckButton.Click += async delegate { await RunCheck(); };
        RepairButton.Click += async delegate { await RunRepair(); };
        WinsockButton.Click += async delegate { await RunReset(); };
        AdminButton.Click += delegate
        {
            if (Testing) { return; }
            // Confirmation is asked only when there is report text to lose, because the elevated
            // copy replaces this window.
            if (Report.TextLength > 0 && MessageBox.Show(this, "Откроется новое окно с правами администратора. Несохранённый отчёт текущего окна будет закрыт. Продолжить?", "Права администратора", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes) { return; }
            // Native error 1223 is the Win32 cancelled code, raised when the user declines the UAC
            // prompt; any other Win32 failure gets the generic message.
            try
            {
                // The runas verb asks for elevation through the shell. This window closes only if
                // a process object came back. The using block releases the handle, not the started
                // process.
                using (Process p = Process.Start(new ProcessStartInfo(Application.ExecutablePath) { UseShellExecute = true, Verb = "runas", WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory })) { if (p != null) { Close(); } }
            }
            catch (Win32Exception ex) { Status.Text = ex.NativeErrorCode == 1223 ? "Запуск от администратора отменён." : "Не удалось запросить права администратора."; }
        };
        CopyButton.Click += delegate
        {
            // With an empty report the click does nothing and the status is left unchanged.
            if (Report.TextLength > 0)
            {
                // The clipboard can be held by another process, so a failure falls back to
                // suggesting a saved file.
                try { Clipboard.SetText(Report.Text); Status.Text = "Отчёт скопирован."; }
                catch { Status.Text = "Не удалось открыть буфер обмена. Сохраните TXT."; }
            }
        };
        SaveButton.Click += delegate
        {
            // The default name carries a local timestamp. The text is written as UTF-8 with a
            // byte-order mark so editors detect the Cyrillic encoding.
            using (SaveFileDialog s = new SaveFileDialog { Filter = "Текстовый отчёт (*.txt)|*.txt", FileName = "DorreTix-Network-Report-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".txt" })
                if (s.ShowDialog(this) == DialogResult.OK) { try { File.WriteAllText(s.FileName, Report.Text, new UTF8Encoding(true)); Status.Text = "Отчёт сохранён."; } catch (Exception ex) { Status.Text = "Не удалось сохранить: " + ex.Message; } }
        };
        UndoButton.Click += async delegate
        {
            // Undo runs only after an explicit Yes, and its output replaces the report instead of
            // appending.
            if (!Testing && MessageBox.Show(this, "Вернуть прежний прокси? Старый локальный порт может быть закрыт, и интернет снова перестанет открываться.", "Возврат прокси",
                MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) == DialogResult.Yes)
                await Run(Undo, "Возврат прежних настроек прокси…", false);
        };
        // Closing is refused while busy, since the pending task would otherwise write into
        // disposed controls.
        FormClosing += (s, e) => { if (busy) { e.Cancel = true; Status.Text = "Дождитесь завершения текущей операции."; } };
    }
    /// <summary>
    /// Disables every input while an operation runs. WinsockButton is recomputed after the loop so
    /// that restartPending keeps it off even when idle.
    /// </summary>
    void SetBusy(bool value)
    {
        busy = value; progress.Visible = value;
        foreach (Control c in new Control[] { CheckButton, RepairButton, UndoButton, SaveButton, CopyButton, WinsockButton, AdminButton, Proxy, Dns, Firewall, Adapters, WinHttp, CustomHost }) c.Enabled = !value;
        WinsockButton.Enabled = !value && !restartPending;
    }
    /// <summary>
    /// Re-entry is refused while busy. The operation runs on the thread pool, and the UI updates
    /// happen after the await. With append, the earlier report is kept and separated by a blank
    /// line. On an exception, the status shows its message and a stop note is appended. The finally
    /// block always unlocks the controls.
    /// </summary>
    async Task Run(Func<string> operation, string message, bool append)
    {
        if (busy) { return; }
        SetBusy(true); Status.Text = message;
        try
        {
            string result = await Task.Run(operation);
            Report.Text = (append ? Report.Text + "\r\n\r\n" : "") + result;
            // restartPending is read after the await, so a value set inside the reset delegate is
            // already visible here.
            Status.Text = restartPending ? "Сохраните работу и перезагрузите компьютер вручную. Затем повторите проверку." : "Операция завершена. Результат — в отчёте ниже.";
        }
        catch (Exception ex) { Status.Text = ex.Message; Report.AppendText("\r\nОперация остановлена: " + ex.Message + "\r\nЕсли другие пункты уже выполнены, их результат приведён в отчёте.\r\n"); }
        finally { SetBusy(false); }
    }
    /// <summary>
    /// The host text is captured on the UI thread because the delegate runs where controls must not
    /// be read.
    /// </summary>
    public Task RunCheck() { string host = CustomHost.Text; return Run(() => Check(host), "Проверяю Windows, конфигурацию, DNS и TLS… Обычно до 30 секунд.", false); }
    public async Task RunRepair()
    {
        RepairOptions options = new RepairOptions { Proxy = Proxy.Checked, Dns = Dns.Checked, Firewall = Firewall.Checked, Adapters = Adapters.Checked, WinHttp = WinHttp.Checked };
        // If no option is selected, nothing runs and only the status changes.
        if (!options.Proxy && !options.Dns && !options.Firewall && !options.Adapters && !options.WinHttp) { Status.Text = "Выберите хотя бы один пункт исправления."; return; }
        string selectedHost = CustomHost.Text;
        await Run(delegate
        {
            // The validation is inside the delegate, so a bad domain surfaces through Run's catch
            // as a status message and a stop note. Validation uses the trimmed text, but Check
            // later receives the untrimmed value.
            if (selectedHost.Trim() != "" && !RecoveryService.ValidHost(selectedHost.Trim())) { throw new InvalidOperationException("Введите домен дополнительного сайта без https:// и пути."); }
            string repairResult = Repair(options);
            // A failure in the follow-up check is caught here so that the repair report is still
            // returned instead of being lost.
            try { return repairResult + "\r\n\r\nПовторная проверка:\r\n" + Check(selectedHost); }
            catch (Exception ex) { return repairResult + "\r\nНе удалось завершить повторную проверку: " + ex.Message; }
        }, "Исправляю выбранные пункты и повторно проверяю соединение…", true);
    }
    public async Task RunReset()
    {
        // This is checked before the confirmation dialog, so no prompt appears while busy or after
        // a reset already requires a restart.
        if (busy || restartPending) { return; }
        if (!ConfirmReset()) { Status.Text = "Сброс Winsock отменён."; return; }
        await Run(() =>
        {
            ResetResult result = Reset();
            // This runs on the worker thread before the report is returned. Run then picks the
            // restart status, and SetBusy(false) keeps WinsockButton disabled.
            restartPending = result.RestartRequired;
            return result.Report;
        }, "Сохраняю каталог Winsock и выполняю подтверждённый сброс…", true);
    }
}
