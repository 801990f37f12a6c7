/*
 * Runs a window that links the user's account with the Fleet Manager and then turns a USB stick
 * into a node installer. Shown calls StartWork, which resets the window and runs Work on a pool
 * thread. Work starts and polls a link with Api, checks the approved details and waits for a
 * usable stick from Engine.Inspect. It then asks about Wi-Fi and erasing through dialogs it runs
 * with Invoke, and passes everything to Engine.Make. Worker code reaches controls only through
 * PostUi or Invoke. Work and the form events share the stopping token and the erasing flag, which
 * blocks closing while the stick is written.
 */
using System;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Diagnostics;

namespace RenraTo {

sealed class MakerForm: Form {
    /// <summary>
    /// While false, StartWork never calls ChooseMedia, so every run keeps the default MediaChoice
    /// and the Ubuntu target.
    /// </summary>
    internal static readonly bool OfferWindowsStick = false;
    private sealed class MediaChoice {
        /// <summary>
        /// The empty defaults are what Engine.Make receives for IsoPath and Sha256 when the Ubuntu
        /// target is used; ChooseMedia fills them only after a Windows image is verified.
        /// </summary>
        internal string Target = "ubuntu", IsoPath = "", Sha256 = "", VerifiedMedia = "";
    }
    /// <summary>
    /// Api sends every request to this origin, and Work rejects an approval whose origin is not
    /// exactly equal to it.
    /// </summary>
    const string FleetOrigin = "https://fleet.soltato.example";
    readonly Color blue = ColorTranslator.FromHtml("#3152C4");
    readonly Label title = new Label(), message = new Label();
    readonly ProgressBar progress = new ProgressBar();
    readonly Button cancel = new Button(), retry = new Button(), guide = new Button();
    readonly PictureBox installGuideQr = new PictureBox();
    readonly Label installGuidePrompt = new Label();
    readonly Label linkHelp = new Label();
    readonly TextBox linkAddress = new TextBox();
    readonly Button openAgain = new Button();
    readonly System.Windows.Forms.Timer linkWait = new System.Windows.Forms.Timer();
    /// <summary>
    /// StartWork replaces this source on each run. Closing the form cancels it, so a running Work
    /// stops at its next token check.
    /// </summary>
    CancellationTokenSource stopping = new CancellationTokenSource();
    /// <summary>
    /// Set only by the Engine.Make callback once writing may go ahead, and cleared when Work
    /// succeeds or fails. While it is true, FormClosing refuses to close the window.
    /// </summary>
    bool erasing;
    /// <summary>
    /// The guide button opens guideOrigin + guidePath. Work sets both after success, and the origin
    /// it stores has already been checked to equal FleetOrigin.
    /// </summary>
    string guideOrigin = FleetOrigin, guidePath = "/bios-guide.html";
    internal MakerForm() {
        Text = "RenraTo";
        // ExtractAssociatedIcon can return null, in which case the form keeps its default icon.
        Icon icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); if (icon != null) Icon = icon;
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(590, 330); MinimumSize = new Size(570, 360);
        BackColor = Color.White; Font = new Font("Segoe UI", 10f);
        AutoScaleMode = AutoScaleMode.Dpi;
        title.SetBounds(28, 25, 520, 38); title.Font = new Font("Segoe UI", 17f, FontStyle.Bold); title.ForeColor = blue;
        message.SetBounds(30, 80, 525, 144);
        message.AutoEllipsis = false;
        progress.SetBounds(30, 230, 525, 20); progress.Visible = false;
        cancel.SetBounds(440, 270, 115, 34); cancel.Text = "Cancel"; cancel.Click += delegate { Close(); };
        retry.SetBounds(315, 270, 115, 34); retry.Text = "Try again"; retry.Visible = false; retry.Click += delegate { StartWork(); };
        guide.SetBounds(245, 270, 185, 34); guide.Text = "Open the BIOS guide"; guide.Visible = false;
        guide.Click += delegate { OpenBrowser(guideOrigin + guidePath); };
        installGuideQr.SetBounds(375, 65, 160, 160);
        installGuideQr.Visible = false;
        // A missing resource makes the constructor throw. The decoded image is copied into a new
        // Bitmap because GDI+ needs the source stream for the image's lifetime; the copy lets the
        // stream and the temporary image be disposed here.
        using (Stream image = Assembly.GetExecutingAssembly().GetManifestResourceStream("RenraTo.InstallGuide.png")) {
            if (image == null) throw new InvalidOperationException("The install guide image is missing.");
            using (Image expanded = Image.FromStream(image)) installGuideQr.Image = new Bitmap(expanded);
        }
        // Redraws the image over the box with nearest-neighbour sampling so the hard square edges
        // stay sharp when it is scaled to 160 by 160. The half-pixel offset keeps the edge rows
        // from being cut.
        installGuideQr.Paint += delegate(object sender, PaintEventArgs e) {
            e.Graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.NearestNeighbor;
            e.Graphics.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.Half;
            e.Graphics.DrawImage(installGuideQr.Image, installGuideQr.ClientRectangle);
        };
        installGuidePrompt.SetBounds(355, 228, 200, 38);
        installGuidePrompt.TextAlign = ContentAlignment.TopCenter;
        installGuidePrompt.Font = new Font("Segoe UI", 9f);
        installGuidePrompt.Text = "Scan with your phone to follow the install step by step";
        installGuidePrompt.Visible = false;
        linkHelp.SetBounds(30, 145, 525, 25);
        linkHelp.Text = "If no page opened, copy this address into your browser";
        linkHelp.Visible = false;
        linkAddress.SetBounds(30, 175, 525, 28);
        linkAddress.ReadOnly = true;
        linkAddress.Visible = false;
        openAgain.SetBounds(30, 270, 115, 34);
        openAgain.Text = "Open again";
        openAgain.Visible = false;
        // Failure is caught here because this handler runs on the UI thread with no outer handler;
        // the address box stays visible for copying.
        openAgain.Click += delegate {
            try { OpenBrowser(linkAddress.Text); }
            catch { message.Text = "Could not open the browser. Copy the address below instead."; }
        };
        // Fires once, 60000 ms after Work starts waiting for approval. It shrinks the message to
        // 55 pixels so the fallback help at y 145 and the address box at y 175 do not sit under
        // it.
        linkWait.Interval = 60000;
        linkWait.Tick += delegate {
            linkWait.Stop();
            message.Height = 55;
            linkHelp.Visible = true;
            linkAddress.Visible = true;
            openAgain.Visible = true;
        };
        Controls.AddRange(new Control[]{title, message, progress, cancel, retry, guide,
            installGuideQr, installGuidePrompt,
            linkHelp, linkAddress, openAgain});
        // Starting on Shown ensures the window handle exists, because PostUi drops updates without
        // one and Invoke needs it.
        Shown += delegate { StartWork(); };
        // While erasing, closing is cancelled. Otherwise the token is cancelled, and Work ends
        // through its OperationCanceledException catch without showing anything.
        FormClosing += delegate(object sender, FormClosingEventArgs e) { if (erasing) { e.Cancel = true; return; } linkWait.Stop(); stopping.Cancel(); };
        // Disposes the Bitmap copy made in the constructor.
        FormClosed += delegate { linkWait.Dispose(); installGuideQr.Image.Dispose(); };
    }

    void State(string heading, string text) { title.Text = heading; message.Text = text; }

    /// <summary>
    /// Queues the action on the UI thread without waiting. The action is dropped if the form is
    /// disposed or has no handle. An InvalidOperationException, raised when the handle goes away
    /// between the check and BeginInvoke, is swallowed so the worker keeps going.
    /// </summary>
    void PostUi(Action action) {
        if (!IsDisposed && IsHandleCreated) {
            try { BeginInvoke(action); }
            catch (InvalidOperationException) { }
        }
    }

    /// <summary>
    /// Undoes what the linkWait tick showed and restores the message height of 144 that the
    /// constructor sets.
    /// </summary>
    void HideLinkFallback() {
        linkWait.Stop();
        linkHelp.Visible = false;
        linkAddress.Visible = false;
        openAgain.Visible = false;
        linkAddress.Text = "";
        message.Height = 144;
    }

    /// <summary>
    /// Runs on the UI thread, from Shown and from the retry button.
    /// </summary>
    void StartWork() {
        // The old source is cancelled before it is disposed so an earlier Work loop stops. The
        // token is copied into a local, so the new Work keeps its own token even if a later retry
        // replaces the field.
        stopping.Cancel(); stopping.Dispose(); stopping = new CancellationTokenSource();
        CancellationToken token = stopping.Token;
        MediaChoice media = new MediaChoice();
        if (OfferWindowsStick) {
            State("Choose your setup", "Choose Windows + Salad or Ubuntu. Soltato prepares the USB after you approve erasing it.");
            media = ChooseMedia();
            // A null choice means the picker was cancelled, so no worker is started.
            if (media == null) { State("Cancelled", "No USB was changed."); retry.Visible = true; return; }
        }
        HideLinkFallback();
        retry.Visible = false; guide.Visible = false; progress.Visible = false;
        installGuideQr.Visible = false;
        installGuidePrompt.Visible = false;
        message.Width = 525;
        cancel.Text = "Cancel";
        State("Linking to your Soltato account...", "Opening the Soltato page...");
        // Work catches its own exceptions, so the task is not observed.
        Task.Run(delegate { Work(token, media); });
    }

    /// <summary>
    /// Runs on a thread-pool thread.
    /// </summary>
    void Work(CancellationToken token, MediaChoice media) {
        // Cancellation ends the run silently. Any other exception is logged, and then Error shows
        // the Friendly text on the UI thread, clearing erasing and enabling Cancel again.
        try {
            bool windows = media.Target == "windows-salad";
            // 32 random bytes give a 64-character hex secret. Start sends only its SHA-256 hash,
            // and the plain secret goes only with each poll request.
            string secret = RandomHex(32);
            Dictionary<string, object> start = Api("/api/maker-link/start", new Dictionary<string, object>{{ "secret_sha256", Sha256(secret) }});
            string linkId = ReadString(start, "link_id");
            // The id must be exactly 32 lowercase hex characters before it is placed in the page
            // URL.
            if (!Regex.IsMatch(linkId, "\\A[0-9a-f]{32}\\z")) throw new InvalidOperationException("The Fleet Manager returned an invalid link.");
            token.ThrowIfCancellationRequested();
            string linkUrl = FleetOrigin + "/make-node.html?link=" + linkId;
            // A browser failure is ignored here; after a minute the linkWait timer shows the
            // address so the user can copy it.
            try { OpenBrowser(linkUrl); } catch { }
            // The delegate runs later on the UI thread, so it checks the token again; a close or
            // retry in between must not leave this run's address or timer behind.
            PostUi(delegate {
                if (token.IsCancellationRequested) return;
                linkAddress.Text = linkUrl;
                State("Link your Soltato account", "Approve in the Soltato page that just opened." + (windows ? "\n\nVerified: " + media.VerifiedMedia : ""));
                linkWait.Start();
            });
            Dictionary<string, object> approved = null;
            Stopwatch wait = Stopwatch.StartNew();
            // Polls about every 2 seconds for at most 10 minutes. "ready" ends the loop, "pending"
            // waits, and any other status is treated as expiry. WaitOne returns true only when the
            // token is cancelled, which then throws.
            while (wait.Elapsed < TimeSpan.FromMinutes(10)) {
                token.ThrowIfCancellationRequested();
                approved = Api("/api/maker-link/poll", new Dictionary<string, object>{{ "link_id", linkId }, { "secret", secret }});
                string status = ReadString(approved, "status");
                if (status == "ready") break;
                if (status != "pending") throw new InvalidOperationException("The link expired. Please try again.");
                if (token.WaitHandle.WaitOne(2000)) token.ThrowIfCancellationRequested();
            }
            // If time runs out, approved still holds the last pending reply, so this check reports
            // expiry. It is null only if the loop never ran.
            if (approved == null || ReadString(approved, "status") != "ready") throw new InvalidOperationException("The link expired. Please try again.");
            PostUi(delegate { if (!token.IsCancellationRequested) HideLinkFallback(); });
            string joinCode = ReadString(approved, "code"), hostname = ReadString(approved, "hostname");
            string origin = ReadString(approved, "origin");
            // The hostname must be 1 to 63 lowercase letters, digits or hyphens that neither start
            // nor end with a hyphen: "gpu-node1" passes, "-node" fails. The code must be five
            // groups of four from digits and capitals without I, L, O and U, joined by hyphens,
            // for example "ABCD-1234-EFGH-5678-JKMN".
            if (origin != FleetOrigin || !Regex.IsMatch(hostname, "\\A[a-z0-9](?:[a-z0-9-]{0,61}[a-z0-9])?\\z") ||
                !Regex.IsMatch(joinCode, "\\A[0-9A-HJKMNP-TV-Z]{4}(?:-[0-9A-HJKMNP-TV-Z]{4}){4}\\z"))
                throw new InvalidOperationException("The Fleet Manager returned invalid installer details.");

            PostUi(delegate { State("Looking for a USB stick...", windows ? "Looking for a USB stick (16 GB or more)..." : "Looking for a USB stick (8 GB or more)..."); });
            Engine.Candidate candidate = null;
            bool wifiConnected = false; List<string> wifiCandidates = new List<string>();
            // Inspects again every 3 seconds until a stick is usable. A candidate with an empty
            // Reason is usable, and the rejected ones are listed with their reasons. The Wi-Fi
            // values from the last Inspect call are the ones used later.
            while (candidate == null) {
                List<Engine.Candidate> candidates = Engine.Inspect(token, out wifiConnected, out wifiCandidates, media.Target);
                List<Engine.Candidate> ready = candidates.FindAll(delegate(Engine.Candidate c) { return string.IsNullOrEmpty(c.Reason); });
                token.ThrowIfCancellationRequested();
                if (ready.Count == 0) {
                    string shown = windows ? "Plug in a USB stick of 16 GB or more. Soltato will check again automatically." : "Plug in a USB stick of 8 GB or more. Soltato will check again automatically.";
                    foreach (Engine.Candidate rejected in candidates) shown += "\n\n" + rejected.Model + ": " + rejected.Reason;
                    PostUi(delegate { State("Looking for a USB stick", shown); });
                    if (token.WaitHandle.WaitOne(3000)) token.ThrowIfCancellationRequested();
                } else if (ready.Count == 1) candidate = ready[0]; else {
                    // Invoke blocks this thread until the modal picker on the UI thread returns. A
                    // null result stops the run before anything is written.
                    Invoke(new Action(delegate { candidate = ChooseStick(ready); }));
                    if (candidate == null) { PostUi(delegate { State("Cancelled", "No USB was changed."); retry.Visible = true; }); return; }
                }
            }
            token.ThrowIfCancellationRequested();
            bool copyWifi = false;
            string wifiProfile = null, wifiSsid = null, wifiKey = null, wifiAuth = null;
            // Wi-Fi is offered only for the Ubuntu target. The dialog defaults to Yes when Inspect
            // reported a Wi-Fi connection and to No otherwise. Choosing "Ethernet only" in
            // ChooseWifi turns copying off again.
            if (!windows) Invoke(new Action(delegate {
                copyWifi = MessageBox.Show(this, "Also copy this PC's Wi-Fi so the node can use Wi-Fi? (Ethernet is faster and required for Vast.)\n\nThe stick will carry the Wi-Fi password in encrypted form until installation finishes. The installer will try to remove it from the stick. Keep the stick private: it also carries the code needed to decrypt it.", "Wi-Fi for the node", MessageBoxButtons.YesNo, MessageBoxIcon.Question, wifiConnected ? MessageBoxDefaultButton.Button1 : MessageBoxDefaultButton.Button2) == DialogResult.Yes;
                if (copyWifi && !ChooseWifi(wifiCandidates, out wifiProfile, out wifiSsid, out wifiKey, out wifiAuth)) {
                    copyWifi = false;
                }
            }));
            token.ThrowIfCancellationRequested();
            bool accepted = false;
            // A candidate with Refresh set gets the keep-and-add wording instead of the erase
            // wording. Sizes format with "0.#", so 14.73 shows as 14.7 and 16.0 as 16. No is the
            // default button.
            Invoke((Action)(() => {
                string confirm = candidate.Refresh ? "Keep Ubuntu on " + candidate.Model + " and add the Soltato file?" : "Erase " + candidate.Model + " (" + candidate.SizeGB.ToString("0.#") + " GB) and make it a " + (windows ? "Windows + Salad setup USB?\n\nAfter Windows Setup, Soltato offers to install Soltato Node, the software that connects this PC to your fleet. It may need Python and runs in the background through your Windows user's Startup entry. Windows disk/licensing/account choices stay visible. Salad still needs its interactive installer, sign-in and wizard." : "Soltato node installer?");
                accepted = MessageBox.Show(this, confirm, "Make a Soltato node installer", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) == DialogResult.Yes;
                if (accepted) {
                    State("Making your Soltato installer...", "Preparing the USB stick. You can cancel before writing starts.");
                    progress.Visible = true; progress.Style = ProgressBarStyle.Continuous;
                }
            }));
            if (!accepted) { PostUi(delegate { State("Cancelled", "No USB was changed."); retry.Visible = true; }); return; }
            // Runs Make again only after a WifiException the user chose to continue past, with all
            // Wi-Fi fields cleared; a successful Make breaks out.
            while (true) {
                try {
                    // The first callback runs on the UI thread through Invoke and tells Make
                    // whether it may go on. It answers true only if the run is not cancelled and
                    // the form still exists, and then sets erasing and disables Cancel so the
                    // window cannot be closed from then on.
                    Engine.Make(candidate, joinCode, hostname, origin, copyWifi, wifiProfile, wifiSsid, wifiKey, wifiAuth, token, delegate {
                        bool allowed = false;
                        Invoke(new Action(delegate { if (!token.IsCancellationRequested && !IsDisposed) { erasing = true; cancel.Enabled = false; allowed = true; } }));
                        return allowed;
                    }, delegate(string step, int percent) {
                        PostUi(delegate { message.Text = step; progress.Value = Math.Max(0, Math.Min(100, percent)); });
                    }, media.Target, media.IsoPath, media.Sha256);
                    break;
                } catch (Engine.WifiException ex) {
                    SupportLog.Record(ex);
                    bool proceed = false;
                    Invoke(new Action(delegate { proceed = MessageBox.Show(this, "Wi-Fi details could not be copied. Continue without Wi-Fi using Ethernet, or try again. Details are saved for Soltato support.", "Wi-Fi for the node", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1) == DialogResult.Yes; }));
                    if (!proceed) { PostUi(delegate { State("Cancelled", "No USB was changed."); progress.Visible = false; retry.Visible = true; }); return; }
                    copyWifi = false; wifiProfile = null; wifiSsid = null; wifiKey = null; wifiAuth = null;
                }
            }
            // A browser failure here does not stop the finishing steps below.
            try { OpenBrowser(origin + (windows ? "/windows-salad-usb.html#usb-ready" : "/install-usb.html#usb-ready")); } catch { }
            // Clears erasing and turns Cancel into Close. For the Ubuntu target, the message
            // narrows to 310 pixels, ending at x 340, so it stays clear of the QR image that
            // starts at x 375.
            PostUi(delegate {
                erasing = false; guideOrigin = origin; cancel.Enabled = true; cancel.Text = "Close"; progress.Visible = false; guide.Visible = true; guidePath = windows ? "/windows-salad-usb.html" : "/bios-guide.html"; guide.Text = windows ? "Open Windows setup guide" : "Open the BIOS guide";
                if (windows) {
                    message.Width = 525; message.Height = 175;
                    installGuideQr.Visible = false; installGuidePrompt.Visible = false;
                    State("Windows + Salad USB ready", "Boot the target PC from this USB in UEFI mode. Keep Secure Boot and TPM enabled.\n\nChoose the installation disk and complete Windows licensing and account setup. The Soltato helper offers account linking and a verified Salad installer. If it does not open, use the Soltato and Salad setup desktop shortcut normally. Salad sign-in and its wizard need you.\n\nKeep the USB private. Its one-use Soltato code lasts 24 hours.");
                } else {
                    message.Width = 310; message.Height = 180;
                    installGuideQr.Visible = true;
                    installGuidePrompt.Visible = true;
                    State("Done", "Plug the USB stick into the GPU computer and boot from it. Connect Ethernet if possible (required for Vast).\n\n" + (copyWifi ? "The stick carries your encrypted Wi-Fi password until installation finishes. Keep it private.\n\n" : "") + "Follow the guide on your phone. The node will appear in Fleet Manager after installation.");
                }
            });
        } catch (OperationCanceledException) {
        } catch (Exception ex) { SupportLog.Record(ex); PostUi(delegate { erasing = false; cancel.Enabled = true; Error(Friendly(ex)); }); }
    }

    /// <summary>
    /// Returns a default (Ubuntu) choice for "Use Ubuntu", a filled Windows choice after a
    /// successful verification, and null when the dialog is cancelled.
    /// </summary>
    MediaChoice ChooseMedia() {
        using (Form picker = new Form()) {
            picker.Text = "Choose your setup";
            picker.StartPosition = FormStartPosition.CenterParent;
            picker.ClientSize = new Size(640, 440); picker.Font = Font;
            picker.AutoScaleMode = AutoScaleMode.Dpi;
            picker.FormBorderStyle = FormBorderStyle.FixedDialog;
            picker.MaximizeBox = false; picker.MinimizeBox = false;
            ComboBox mode = new ComboBox{DropDownStyle = ComboBoxStyle.DropDownList};
            mode.SetBounds(24, 24, 592, 32); mode.Items.AddRange(new object[]{"Ubuntu", "Windows 11 + Salad"}); mode.SelectedIndex = 0;
            Label detail = new Label{Text = "Choose the x64 disk image and language on Microsoft's page. Save it in Downloads; Soltato detects it and checks it automatically. No checksum to copy.", AutoSize = false};
            detail.SetBounds(24, 76, 592, 75);
            Button download = new Button{Text = "Get Windows from Microsoft"};
            download.SetBounds(24, 154, 310, 38);
            Button browse = new Button{Text = "Choose an existing ISO"};
            browse.SetBounds(350, 154, 266, 38);
            Label status = new Label{AutoSize = false, Text = "A 16 GB USB and space for the Windows image are needed."};
            status.SetBounds(24, 210, 592, 66);
            Label decisions = new Label{AutoSize = false, Text = "Windows Setup keeps its disk, license, activation and account choices. Soltato does not provide a Windows license. Salad sign-in and required setup choices stay with you."};
            decisions.SetBounds(24, 292, 592, 78);
            Button next = new Button{Text = "Use Ubuntu"};
            next.SetBounds(370, 388, 120, 32);
            Button cancel = new Button{Text = "Cancel", DialogResult = DialogResult.Cancel};
            cancel.SetBounds(506, 388, 110, 32);
            MediaChoice chosen = null;
            // verifying blocks a second verification and disables the inputs. The selection token
            // is cancelled when the picker closes, so a late result is thrown away.
            bool verifying = false;
            string downloads = null;
            DateTime started = DateTime.MinValue;
            // After the download button is pressed, the timer checks the Downloads folder every 3
            // seconds for a download completed since the recorded start time.
            System.Windows.Forms.Timer watch = new System.Windows.Forms.Timer { Interval = 3000 };
            CancellationTokenSource selection = new CancellationTokenSource();
            Action update = delegate { bool windows = mode.SelectedIndex == 1; foreach (Control c in new Control[]{detail, download, browse, status, decisions}) c.Visible = windows; mode.Enabled = !verifying; download.Enabled = !verifying; browse.Enabled = !verifying; next.Visible = !windows; picker.AcceptButton = windows ? download : next; };
            // An async delegate that starts on the UI thread and runs WindowsMedia.Verify on a
            // pool thread. It then resumes on the UI thread to store the result and close the
            // picker with OK. Progress text is marshalled back with BeginInvoke and dropped once
            // the picker is closing.
            Action<string> verify = async delegate(string path) {
                if (verifying || selection.IsCancellationRequested) return;
                watch.Stop(); verifying = true; update();
                try {
                    WindowsMedia.Verified verified = await Task.Run(delegate { return WindowsMedia.Verify(path, selection.Token, delegate(string text) { Action show = delegate { if (!picker.IsDisposed) status.Text = text; }; if (!selection.IsCancellationRequested && picker.IsHandleCreated) { try { picker.BeginInvoke(show); } catch (InvalidOperationException) { } } }); });
                    if (selection.IsCancellationRequested || picker.IsDisposed) return;
                    chosen = new MediaChoice(); chosen.Target = "windows-salad"; chosen.IsoPath = path; chosen.Sha256 = verified.Sha256; chosen.VerifiedMedia = verified.Description;
                    // This changes the main window's heading while the picker is still open.
                    State("Windows download verified", verified.Description + "\nConnecting your Soltato account next…");
                    picker.DialogResult = DialogResult.OK;
                } catch (Exception ex) {
                    if (selection.IsCancellationRequested || picker.IsDisposed) return;
                    SupportLog.Record(ex);
                    // An InvalidDataException message is shown as it is; any other failure gets a
                    // general text.
                    status.Text = ex is InvalidDataException ? ex.Message : "Could not verify the download. Check your connection, then choose the completed ISO to try again. No USB was changed.";
                } finally { if (!picker.IsDisposed) { verifying = false; update(); } }
            };
            // An IOException leaves the timer running, so the next tick tries again. An
            // UnauthorizedAccessException stops watching, and the user must pick the file instead.
            watch.Tick += delegate { try { string path = WindowsMedia.CompletedDownload(downloads, started); if (path != null) verify(path); } catch (IOException) { status.Text = "Waiting for the download. You can also choose the completed ISO above."; } catch (UnauthorizedAccessException) { watch.Stop(); status.Text = "Choose the completed ISO above; Downloads could not be watched."; } };
            // Records the UTC start time and the Downloads folder that the timer passes to
            // CompletedDownload. If the page cannot be opened, the timer is not started.
            download.Click += delegate { started = DateTime.UtcNow; downloads = WindowsMedia.DownloadsFolder(); try { OpenBrowser(WindowsMedia.DownloadPage); } catch { status.Text = "Open microsoft.com/software-download/windows11, then choose the completed ISO above."; return; } status.Text = "Waiting for the Windows download in Downloads… Choose the x64 disk image and language on Microsoft's page. Saved elsewhere? Use Choose an existing ISO."; watch.Start(); };
            browse.Click += delegate { using (OpenFileDialog dialog = new OpenFileDialog{Filter = "Windows ISO (*.iso)|*.iso", CheckFileExists = true}) if (dialog.ShowDialog(picker) == DialogResult.OK) verify(dialog.FileName); };
            // A fresh MediaChoice carries the Ubuntu defaults.
            next.Click += delegate { chosen = new MediaChoice(); picker.DialogResult = DialogResult.OK; };
            mode.SelectedIndexChanged += delegate { watch.Stop(); update(); };
            picker.FormClosing += delegate { watch.Stop(); selection.Cancel(); };
            picker.Controls.AddRange(new Control[]{mode, detail, download, browse, status, decisions, next, cancel});
            picker.CancelButton = cancel;
            update();
            // The timer and token source are disposed once the modal dialog returns. chosen is
            // returned only for an OK result.
            using (watch) using (selection) return picker.ShowDialog(this) == DialogResult.OK ? chosen : null;
        }
    }

    /// <summary>
    /// Called only with two or more usable sticks, so index 0 always exists. The combo box shows
    /// each candidate through its ToString.
    /// </summary>
    Engine.Candidate ChooseStick(List<Engine.Candidate> candidates) {
        using (Form picker = new Form()) {
            picker.Text = "Choose a USB stick";
            picker.StartPosition = FormStartPosition.CenterParent;
            picker.ClientSize = new Size(480, 170);
            picker.FormBorderStyle = FormBorderStyle.FixedDialog;
            picker.MaximizeBox = false; picker.MinimizeBox = false;
            Label label = new Label{ Text = "Choose the USB stick for Soltato:", Left = 20, Top = 20, Width = 430 };
            ComboBox choices = new ComboBox{ Left = 20, Top = 55, Width = 440, DropDownStyle = ComboBoxStyle.DropDownList };
            foreach (Engine.Candidate candidate in candidates) choices.Items.Add(candidate);
            choices.SelectedIndex = 0;
            Button ok = new Button{ Text = "Continue", Left = 270, Top = 105, DialogResult = DialogResult.OK };
            Button no = new Button{ Text = "Cancel", Left = 365, Top = 105, DialogResult = DialogResult.Cancel };
            picker.Controls.AddRange(new Control[]{ label, choices, ok, no });
            picker.AcceptButton = ok; picker.CancelButton = no;
            return picker.ShowDialog(this) == DialogResult.OK ? (Engine.Candidate)choices.SelectedItem : null;
        }
    }

    /// <summary>
    /// Returns false for "Ethernet only". On true, either profile holds a saved profile name, or
    /// ssid, key and auth hold manual details; the other set stays null.
    /// </summary>
    bool ChooseWifi(List<string> candidates, out string profile, out string ssid, out string key, out string auth) {
        profile = null; ssid = null; key = null; auth = null;
        using (Form picker = new Form()) {
            picker.Text = "Wi-Fi for the node";
            picker.StartPosition = FormStartPosition.CenterParent;
            picker.ClientSize = new Size(480, 300); picker.FormBorderStyle = FormBorderStyle.FixedDialog;
            picker.MaximizeBox = false; picker.MinimizeBox = false;
            Label heading = new Label{ Text = "Choose a Wi-Fi profile, or enter the details:", Left = 20, Top = 18, Width = 430 };
            ComboBox choices = new ComboBox{ Left = 20, Top = 45, Width = 440, DropDownStyle = ComboBoxStyle.DropDownList };
            foreach (string candidate in candidates) choices.Items.Add(candidate);
            // The manual entry is always the last item, after the saved profile names.
            choices.Items.Add("Enter Wi-Fi details manually"); choices.SelectedIndex = 0;
            Label ssidLabel = new Label{ Text = "Wi-Fi name", Left = 20, Top = 88, Width = 100 };
            // 32 and 64 characters follow the Wi-Fi limits of a 32-byte network name and a key of
            // up to 64 characters.
            TextBox nameBox = new TextBox{ Left = 130, Top = 85, Width = 330, MaxLength = 32 };
            Label keyLabel = new Label{ Text = "Password", Left = 20, Top = 125, Width = 100 };
            TextBox keyBox = new TextBox{ Left = 130, Top = 122, Width = 330, UseSystemPasswordChar = true, MaxLength = 64 };
            Label securityLabel = new Label{ Text = "Security", Left = 20, Top = 162, Width = 100 };
            ComboBox security = new ComboBox{ Left = 130, Top = 159, Width = 330, DropDownStyle = ComboBoxStyle.DropDownList };
            // Index 0 maps to "wpa2", 1 to "wpa3" and 2 to "open" when the result is read below.
            security.Items.AddRange(new object[]{"WPA2 (default, including transition networks)", "WPA3", "Open"}); security.SelectedIndex = 0;
            Action update = delegate {
                // With two saved profiles, for example, index 2 is the manual entry. A password is
                // asked for only when manual entry is chosen and the network is not open.
                bool manual = choices.SelectedIndex == choices.Items.Count - 1;
                bool passwordNeeded = manual && security.SelectedIndex != 2;
                nameBox.Enabled = manual; security.Enabled = manual; securityLabel.Enabled = manual;
                keyBox.Enabled = passwordNeeded;
                ssidLabel.Enabled = manual; keyLabel.Enabled = passwordNeeded;
            };
            choices.SelectedIndexChanged += delegate { update(); };
            security.SelectedIndexChanged += delegate { update(); };
            update();
            Button ok = new Button{ Text = "Continue", Left = 270, Top = 240 };
            Button no = new Button{ Text = "Ethernet only", Left = 360, Top = 240, Width = 100, DialogResult = DialogResult.Cancel };
            // The OK button has no DialogResult of its own, so invalid manual input keeps the
            // dialog open.
            ok.Click += delegate {
                if (choices.SelectedIndex == choices.Items.Count - 1 && (string.IsNullOrWhiteSpace(nameBox.Text) || (security.SelectedIndex != 2 && string.IsNullOrEmpty(keyBox.Text)))) {
                    MessageBox.Show(picker, "Enter the Wi-Fi name and, for a secured network, its password; or choose Ethernet only.", "Wi-Fi for the node", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                picker.DialogResult = DialogResult.OK; picker.Close();
            };
            picker.Controls.AddRange(new Control[]{ heading, choices, ssidLabel, nameBox, keyLabel, keyBox, securityLabel, security, ok, no });
            picker.AcceptButton = ok; picker.CancelButton = no;
            if (picker.ShowDialog(this) != DialogResult.OK) return false;
            if (choices.SelectedIndex == choices.Items.Count - 1) {
                // An open network gets an empty key even if a password was typed.
                ssid = nameBox.Text; key = security.SelectedIndex == 2 ? "" : keyBox.Text;
                auth = security.SelectedIndex == 1 ? "wpa3" : security.SelectedIndex == 2 ? "open" : "wpa2";
            } else profile = (string)choices.SelectedItem;
            // The key string was already handed to the out parameter; clearing the box only
            // removes it from the control.
            keyBox.Clear();
            return true;
        }
    }

    /// <summary>
    /// Runs on the UI thread, where Work's catch posts it.
    /// </summary>
    void Error(string text) {
        HideLinkFallback();
        State("Could not make the installer", text); progress.Visible = false; retry.Visible = true; cancel.Text = "Close";
    }

    /// <summary>
    /// Only Engine.WindowsMediaException shows its own message. A WebException, which GetResponse
    /// throws for failed connections and error statuses, gets the network text.
    /// </summary>
    static string Friendly(Exception ex) {
        if (ex is Engine.WindowsMediaException) return ex.Message;
        else if (ex is WebException) return "Could not reach Fleet Manager. Check your connection and try again. Details are saved for Soltato support.";
        else return "The USB maker could not finish. Check the USB stick and try again. Details are saved for Soltato support.";
    }

    /// <summary>
    /// BitConverter gives text like "0A-1F"; removing dashes and lowercasing gives "0a1f", two
    /// characters per byte.
    /// </summary>
    static string RandomHex(int byteCount) {
        byte[] bytes = new byte[byteCount];
        using (RandomNumberGenerator random = RandomNumberGenerator.Create()) random.GetBytes(bytes);
        return BitConverter.ToString(bytes).Replace("-", "").ToLowerInvariant();
    }

    /// <summary>
    /// The input is always hex from RandomHex, so ASCII encoding loses nothing. The result is 64
    /// lowercase hex characters.
    /// </summary>
    static string Sha256(string value) {
        using (SHA256 hash = SHA256.Create()) return BitConverter.ToString(hash.ComputeHash(Encoding.ASCII.GetBytes(value))).Replace("-", "").ToLowerInvariant();
    }

    /// <summary>
    /// A missing key or a value of another type, such as a number, is treated as an invalid
    /// response.
    /// </summary>
    static string ReadString(Dictionary<string, object> value, string key) {
        object produced; if (!value.TryGetValue(key, out produced) || !(produced is string)) throw new InvalidOperationException("The Fleet Manager returned an invalid response.");
        return (string)produced;
    }

    /// <summary>
    /// Sends the body as JSON with a POST and returns the decoded JSON object. The protocol setting
    /// applies to the whole process. Redirects are not followed, and any returned status other than
    /// 200, such as a redirect, throws.
    /// </summary>
    static Dictionary<string, object> Api(string path, Dictionary<string, object> body) {
        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
        byte[] postData = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(body));
        HttpWebRequest request = (HttpWebRequest)WebRequest.Create(FleetOrigin + path);
        request.Method = "POST"; request.ContentType = "application/json";
        request.Timeout = 15000; request.ReadWriteTimeout = 15000;
        request.AllowAutoRedirect = false;
        request.ContentLength = postData.Length;
        using (Stream outbound = request.GetRequestStream()) outbound.Write(postData, 0, postData.Length);
        using (HttpWebResponse response = (HttpWebResponse)request.GetResponse()) {
            if (response.StatusCode != HttpStatusCode.OK) throw new InvalidOperationException("The Fleet Manager could not complete the link. Please try again.");
            using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8)) {
                // The buffer is one character larger than the limit. A reply of 16384 characters
                // fits, while a longer one fills all 16385 and is rejected below.
                char[] buffer = new char[16385]; int total = 0;
                while (total < buffer.Length) {
                    int received = reader.Read(buffer, total, buffer.Length - total);
                    if (received <= 0) break;
                    total += received;
                }
                if (total > 16384) throw new InvalidOperationException("The Fleet Manager returned an invalid response.");
                string json = new string(buffer, 0, total);
                // A reply of JSON null deserialises to null and is rejected. A reply that is not a
                // JSON object makes the serializer throw.
                Dictionary<string, object> result = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(json);
                if (result == null) throw new InvalidOperationException("The Fleet Manager returned an invalid response.");
                return result;
            }
        }
    }

    /// <summary>
    /// Prefers Chrome and strips double quotes from the URL so it stays a single quoted argument.
    /// Otherwise the shell opens the default handler. Failures propagate, and the callers catch
    /// them.
    /// </summary>
    static void OpenBrowser(string url) {
        string chrome = FindChrome();
        if (chrome != null) {
            Process.Start(new ProcessStartInfo(chrome, "\"" + url.Replace("\"", "") + "\"") { UseShellExecute = false });
        } else {
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
    }

    /// <summary>
    /// Tries the App Paths default value under the current user and then the local machine, with
    /// surrounding quotes trimmed. Next it tries the usual install folders. It returns null when no
    /// path exists, and registry errors only skip that root.
    /// </summary>
    static string FindChrome() {
        RegistryKey[] roots = new RegistryKey[] { Registry.CurrentUser, Registry.LocalMachine };
        for (int i = 0; i < roots.Length; i++) {
            try {
                using (RegistryKey key = roots[i].OpenSubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\App Paths\\chrome.exe")) {
                    string path = key == null ? null : key.GetValue(null) as string;
                    if (!string.IsNullOrEmpty(path)) { path = path.Trim(new char[] { '"' }); if (File.Exists(path)) return path; }
                }
            } catch { }
        }
        string[] folders = new string[] { Environment.GetEnvironmentVariable("ProgramFiles"), Environment.GetEnvironmentVariable("ProgramFiles(x86)"), Environment.GetEnvironmentVariable("LOCALAPPDATA") };
        for (int j = 0; j < folders.Length; j++) {
            string root = folders[j]; if (string.IsNullOrEmpty(root)) continue;
            string path = Path.Combine(root, "Google\\Chrome\\Application\\chrome.exe");
            if (File.Exists(path)) return path;
        }
        return null;
    }
}

}
