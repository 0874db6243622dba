/*
 * A Windows Forms wizard that steps through welcome, terms, review, installing and a done or
 * failed page. ShowPage sets every control's visibility and text from the current page, and
 * Advance picks the next page from the current one. Leaving Review starts a BackgroundWorker that
 * runs Setup.InstallPlayer. When a network was found, the worker also writes network.txt, sets up
 * the desktop shortcut and records the shortcut choice in a marker file. ExitCode reports the
 * outcome to the caller, and the form refuses a user close while installing.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Windows.Forms;

sealed class SetupWizard : Form
{
    enum Page { Welcome, Terms, Review, Installing, Done, Failed }
    /// <summary>
    /// root is the application folder, and its parent directory holds network.txt and the
    /// desktop-disabled marker; a null network hides the desktop option and skips all shortcut work
    /// in the worker.
    /// </summary>
    readonly string root, programs, network;
    /// <summary>
    /// The Checked = true given to desktopLink here is replaced in the constructor by whether the
    /// desktop-disabled marker exists.
    /// </summary>
    readonly CheckBox agree = new CheckBox { Text = "Souhlasím s podmínkami používání BraveVio.", AutoSize = true }, desktopLink = new CheckBox { Text = "Spouštět ELRATEC přes ikonu FiveM na ploše", AutoSize = true, Checked = true };
    /// <summary>
    /// Written on the worker thread and read by the Done page after completion; it stays null when
    /// network is null or Configure returns null.
    /// </summary>
    string shortcutName;
    readonly Label heading = new Label { AutoSize = true };
    readonly RichTextBox details = new RichTextBox { Dock = DockStyle.Fill, ReadOnly = true, BorderStyle = BorderStyle.None, DetectUrls = false, BackColor = SystemColors.Window, ForeColor = SystemColors.WindowText, ScrollBars = RichTextBoxScrollBars.Vertical };
    readonly Button next = new Button { AutoSize = true }, back = new Button { Text = "Zpět", AutoSize = true }, cancel = new Button { Text = "Zrušit", AutoSize = true };
    readonly FlowLayoutPanel links = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill };
    readonly ProgressBar progress = new ProgressBar { Dock = DockStyle.Top, Height = 8, Style = ProgressBarStyle.Marquee };
    readonly System.ComponentModel.BackgroundWorker worker = new System.ComponentModel.BackgroundWorker { WorkerReportsProgress = true };
    /// <summary>
    /// Every visibility and text decision in ShowPage and every transition in Advance is keyed on
    /// this value.
    /// </summary>
    Page page = Page.Welcome;
    public int ExitCode { get; private set; }
    public SetupWizard(string root, string programs)
    {
        this.root = root; this.programs = programs;
        network = DesktopLaunch.Network(Path.GetDirectoryName(root));
        // The marker is written when the option was unchecked on a previous run, so that choice
        // carries over to this run.
        desktopLink.Checked = !File.Exists(Path.Combine(Path.GetDirectoryName(root), "desktop-disabled"));
        Text = "Instalace BraveVio"; Icon = Icon.ExtractAssociatedIcon(Assembly.GetExecutingAssembly().Location); Font = SystemFonts.MessageBoxFont;
        AutoScaleMode = AutoScaleMode.Font; ClientSize = new Size(600, 420); MinimumSize = SizeFromClientSize(new Size(490, 350));
        StartPosition = FormStartPosition.CenterScreen; BackColor = SystemColors.Window;

        var shell = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 4, Margin = Padding.Empty };
        // The shell rows are, in order, the dark brand header, a 3-pixel accent strip, the
        // stretching body and the button bar.
        shell.RowStyles.Add(new RowStyle(SizeType.AutoSize)); shell.RowStyles.Add(new RowStyle(SizeType.Absolute, 3)); shell.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        shell.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        var brand = new TableLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, ColumnCount = 2, BackColor = Color.FromArgb(30, 28, 31), Padding = new Padding(18, 10, 18, 10), Margin = Padding.Empty };
        brand.Controls.Add(new PictureBox { Size = new Size(44, 44), Image = Icon.ToBitmap(), SizeMode = PictureBoxSizeMode.Zoom, Margin = new Padding(0, 0, 12, 0), AccessibleName = "LanraFen" }, 0, 0);
        brand.Controls.Add(new Label { Text = "BraveVio", Font = new Font(Font.FontFamily, 15, FontStyle.Bold), ForeColor = Color.White, AutoSize = true, Anchor = AnchorStyles.Left }, 1, 0);
        shell.Controls.Add(brand, 0, 0);
        shell.Controls.Add(new Panel { Dock = DockStyle.Fill, Margin = Padding.Empty, BackColor = Color.FromArgb(145, 27, 37) }, 0, 1);
        // The body rows are the heading, the details box taking the remaining height, the check
        // boxes, the download links and the progress bar.
        var body = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 5, Padding = new Padding(20, 14, 20, 12) };
        body.RowStyles.Add(new RowStyle(SizeType.AutoSize)); body.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        for (int i = 0; i < 3; i++) body.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        heading.Font = new Font(Font.FontFamily, 13, FontStyle.Bold); heading.Margin = new Padding(0, 0, 0, 10);
        body.Controls.Add(heading, 0, 0);
        body.Controls.Add(details, 0, 1);
        var options = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill, Margin = Padding.Empty };
        options.Controls.AddRange(new Control[] { agree, desktopLink });
        body.Controls.Add(options, 0, 2);
        body.Controls.Add(links, 0, 3);
        body.Controls.Add(progress, 0, 4);
        AddLink(".NET 10 od Microsoftu", "https://dotnet.microsoft.com/en-us/download/dotnet/10.0");
        AddLink("WinFsp od vydavatele", "https://winfsp.dev/rel/");
        shell.Controls.Add(body, 0, 2);
        var buttons = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill, WrapContents = false, FlowDirection = FlowDirection.RightToLeft, BackColor = SystemColors.Control, Padding = new Padding(12, 7, 12, 7), Margin = Padding.Empty };
        // With RightToLeft flow, cancel sits rightmost and back leftmost; the TabIndex values
        // below restore a left-to-right tab order.
        buttons.Controls.AddRange(new Control[] { cancel, next, back });
        back.TabIndex = 0; next.TabIndex = 1; cancel.TabIndex = 2;
        shell.Controls.Add(buttons, 0, 3); Controls.Add(shell);
        AcceptButton = next; CancelButton = cancel;
        cancel.Click += (s, e) => Close();
        // Back is only visible on Terms and Review, so it either returns from Review to Terms or
        // from Terms to Welcome.
        back.Click += (s, e) => ShowPage(page == Page.Review ? Page.Terms : Page.Welcome);
        // Outside the Terms page the agree box is hidden, and ShowPage recomputes next.Enabled on
        // each page change.
        agree.CheckedChanged += (s, e) => { if (page == Page.Terms) next.Enabled = agree.Checked; };
        next.Click += (s, e) => Advance();
        worker.DoWork += (s, e) =>
        {
            // Each status message travels as UserState with percent 0, and ProgressChanged shows
            // it on the UI thread.
            string install = Setup.InstallPlayer(root, programs, message => worker.ReportProgress(0, message));
            if (network != null)
            {
                string home = Path.GetDirectoryName(root);
                File.WriteAllText(Path.Combine(home, "network.txt"), network);
                // e.Argument carries desktopLink.Checked as captured when the worker started, so
                // the background thread never reads the check box itself.
                shortcutName = DesktopLaunch.Configure(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory), home, install, Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FiveM", "FiveM.exe"), (bool)e.Argument);
                string marker = Path.Combine(home, "desktop-disabled");
                // The marker is deleted when the option is on and created empty when it is off.
                if ((bool)e.Argument) File.Delete(marker); else File.WriteAllText(marker, "");
            }
        };
        worker.ProgressChanged += (s, e) => details.Text = (string)e.UserState;
        // ShowPage must run before the error text is set, because ShowPage's Failed case leaves
        // details as it was and would otherwise keep the last progress message.
        worker.RunWorkerCompleted += (s, e) => { if (e.Error == null) { ExitCode = 0; ShowPage(Page.Done); } else { ExitCode = 1; ShowPage(Page.Failed); details.Text = e.Error.Message + "\r\n\r\nPo vyřešení potíží zvol Zkusit znovu."; } };
        // Only user-initiated closes are blocked during installation; other close reasons, such as
        // Windows shutdown, still go through.
        FormClosing += (s, e) => { if (page == Page.Installing && e.CloseReason == CloseReason.UserClosing) e.Cancel = true; };
        // 1602 remains the exit code if the wizard is closed before any install attempt; a failed
        // attempt sets 1 and a successful one sets 0.
        ExitCode = 1602; ShowPage(Page.Welcome);
    }
    void AddLink(string text, string url)
    {
        var link = new LinkLabel { Text = text, AutoSize = true, Margin = new Padding(0, 2, 18, 4) };
        // If the shell cannot open the URL and throws Win32Exception, the address is shown in a
        // message box instead.
        link.LinkClicked += (s, e) => { try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); } catch (System.ComponentModel.Win32Exception) { MessageBox.Show(this, url, "Adresa pro stažení"); } };
        links.Controls.Add(link);
    }
    void Advance()
    {
        // Terms and Review still require agreement. Installing has no branch because next is
        // hidden there, and Failed returns to Review with agree still checked, so retrying needs
        // one more click.
        if (page == Page.Welcome) ShowPage(Page.Terms);
        else if (page == Page.Terms && agree.Checked) ShowPage(Page.Review);
        else if (page == Page.Review && agree.Checked) { ShowPage(Page.Installing); worker.RunWorkerAsync(desktopLink.Checked); }
        else if (page == Page.Done) Close();
        else if (page == Page.Failed) ShowPage(Page.Review);
    }
    void ShowPage(Page value)
    {
        page = value;
        // The desktop option is offered only on Review and only when a network was found.
        agree.Visible = page == Page.Terms; desktopLink.Visible = page == Page.Review && network != null;
        back.Visible = page == Page.Terms || page == Page.Review;
        cancel.Visible = page != Page.Done && page != Page.Installing;
        // Next is hidden while installing and disabled on Terms until the terms are accepted.
        progress.Visible = page == Page.Installing; next.Visible = page != Page.Installing; next.Enabled = page != Page.Terms || agree.Checked;
        // Resets the caption each time; the Review, Done and Failed cases below replace it after
        // this line.
        next.Text = "Další";
        links.Visible = page == Page.Review || page == Page.Failed;
        details.BorderStyle = page == Page.Terms ? BorderStyle.FixedSingle : BorderStyle.None;
        switch (page)
        {
            case Page.Welcome: heading.Text = "Vítej v průvodci instalací"; details.Text = "BraveVio umožňuje ve FiveM používat chráněná vozidla, interiéry a oblečení. Server si vybereš v běžném seznamu FiveM. Jedna instalace obsluhuje servery zapojené do stejné sítě ELRATEC.\r\n\r\nPři změně potřebných archivů může ELRATEC řádně zavřít hru a znovu tě připojit k vybranému serveru."; break;
            case Page.Terms:
                heading.Text = "Podmínky používání";
                // The terms are read again from the embedded terms.txt resource each time the
                // Terms page is shown.
                using (var reader = new StreamReader(Assembly.GetExecutingAssembly().GetManifestResourceStream("terms.txt")))
                    details.Text = reader.ReadToEnd();
                break;
            case Page.Review: heading.Text = "Přehled před instalací"; next.Text = "Nainstalovat";
                // Runtime and Driver are queried again on every visit, so returning here after a
                // failure shows the current state of both components.
                details.Text = ".NET 10 Runtime x64 pro běh aplikace — " + State(Setup.Runtime()) + "\r\nWinFsp 2 pro virtuální soubory — " + State(Setup.Driver()) + "\r\n\r\nOba instalátory jsou součástí tohoto souboru. Spustí se pouze ten, který potřebuješ. Windows může požádat o oprávnění správce.\r\n\r\nSložka aplikace\r\n" + root + "\r\n\r\n" + (network == null ? "Samostatný instalátor. Pro automatický výběr serveru rozbal celý hráčský ZIP z portálu." : "Síť ELRATEC: " + network + "\r\nOdškrtnutím volby obnovíš původního zástupce na ploše."); break;
            case Page.Installing: heading.Text = "Probíhá instalace"; details.Text = "Připravuji instalaci…"; break;
            // Three outcomes: a shortcut was created, a network exists but no shortcut name came
            // back, or no network was found.
            case Page.Done: heading.Text = "Instalace je hotová"; details.Text = shortcutName != null ? "Na ploše otevři " + shortcutName + ". V běžném seznamu FiveM si vyber server. Při změně archivů může Windows požádat o potvrzení zavření hry." : (network != null ? "Hru s podporou ELRATEC otevři přes BraveVio v nabídce Start." : "Pro automatický start použij úplný hráčský ZIP z portálu ELRATEC."); next.Text = "Dokončit"; break;
            // details is left untouched here; the completion handler writes the error message
            // right after this call.
            case Page.Failed: heading.Text = "Instalaci se nepodařilo dokončit"; next.Text = "Zkusit znovu"; break;
        }
        details.AccessibleName = heading.Text;
        // Moving the caret to the start and scrolling shows each page's text from the top.
        details.SelectionStart = 0;
        details.ScrollToCaret();
        // On an unaccepted Terms page focus goes to the check box, so Enter cannot be spent on the
        // disabled next button.
        if (page == Page.Terms && !agree.Checked) agree.Focus(); else if (next.Visible) next.Focus();
    }
    /// <summary>
    /// Maps a component check to the status phrase shown next to it on the Review page.
    /// </summary>
    static string State(bool installed) { return installed ? "nainstalováno" : "chybí, doplní se"; }
}
