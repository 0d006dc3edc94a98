/*
 * The main window. It joins the parts: the journal tree of the save folder's careers, the sync
 * engine with its game guard and snapshot source, the link of this PC to an account (by e-mail or
 * in the browser) and its verification at start, portrait consent and status, the update check
 * and the tray. Settings, the device key and the acknowledgements live in the data folder home;
 * the device key is stored with ProtectedData and never written to the log. Closing the window
 * while work runs or automatic sync is on only hides it to the tray.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Alritra.Connector;

internal sealed class Connector : Form {
 /// <summary>
 /// One client serves every service call; a call that gets no answer within 100 seconds fails with
 /// a cancellation exception, which Api passes on unchanged.
 /// </summary>
 static readonly HttpClient http = new HttpClient { Timeout = TimeSpan.FromSeconds(100) };
 /// <summary>
 /// The service's address, read once from App.config.
 /// </summary>
 static readonly string apiBase = ConfigurationManager.AppSettings["ApiBase"] ?? "";
 static readonly Color Back = Color.FromArgb(16, 25, 31), Surface = Color.FromArgb(24, 35, 43), Face = Color.FromArgb(31, 48, 58);
 /// <summary>
 /// Page size for AddPage: a section shows at most this many entries before a node for more.
 /// </summary>
 const int Page = 150;
 readonly TreeView tree = new TreeView { Dock = DockStyle.Fill, BackColor = Surface, ForeColor = Color.White, BorderStyle = BorderStyle.None };
 readonly FlowLayoutPanel sync = new FlowLayoutPanel { Dock = DockStyle.Right, Width = 300, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true, Padding = new Padding(8) };
 readonly Label where = Caption(""), syncState = Caption("Noch kein Abgleich.");
 readonly Button pair = Command("PC mit E-Mail verbinden"), provider = Command("PC im Browser verbinden"), forget = Command("PC abmelden");
 readonly CheckBox auto = new ReadableCheckBox { Text = "Automatisch synchronisieren", Width = 270, Height = 28, ForeColor = Color.White };
 readonly NotifyIcon tray = new NotifyIcon { Text = "Alritra-Connector" };
 /// <summary>
 /// Cancelled on exit or close; it stops running jobs, engine steps, browser login and update
 /// download.
 /// </summary>
 readonly CancellationTokenSource shutdown = new CancellationTokenSource();
 /// <summary>
 /// Every 10 seconds the timer retries the journal load if needed and runs one engine step.
 /// </summary>
 readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 10000 };
 /// <summary>
 /// A monotonic millisecond clock shared by the guard and the engine, so changes to the wall clock
 /// do not move the grace time.
 /// </summary>
 readonly Stopwatch clock = Stopwatch.StartNew();
 readonly WindowsGameProcesses games = new WindowsGameProcesses();
 readonly GameGuard guard;
 readonly AutoSync engine;
 readonly RegisteredWaitHandle signal;
 readonly string home;
 /// <summary>
 /// Null means no journal is loaded or in progress, and the next timer tick tries again.
 /// </summary>
 Dictionary<string, object> journalData;
 /// <summary>
 /// configuring suppresses the save that a programmatic change of the checkbox would trigger; busy
 /// is set while a Run job is active; verified means the current key was accepted; rejected means a
 /// 401 removed the key.
 /// </summary>
 bool journalDirty, configuring, busy, verified, rejected, exiting, startHidden;
 /// <summary>
 /// payload is the last packet from the engine and is empty until the first one arrives; token is
 /// the device key, empty when the PC is not linked.
 /// </summary>
 string payload = "", token = "", gameExe = "", folder = "";

 internal Connector(bool startHidden, EventWaitHandle wait, bool test) {
  this.startHidden = startHidden;
  // Test runs use a fresh folder under the temp path, so they never touch real settings or keys.
  home = test ? Path.Combine(Path.GetTempPath(), "ff-ui-home-" + Guid.NewGuid().ToString("N")) : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Alritra-Connector");
  Directory.CreateDirectory(home);
  Text = "Alritra-Connector " + ConnectorVersion.Display; BackColor = Back; ForeColor = Color.White;
  MinimumSize = new Size(760, 560); Size = new Size(960, 640);
  Button chooseFolder = Command("Spielstandordner wählen …"), chooseGame = Command("Spiel (SH3.exe) wählen …"), now = Command("Jetzt synchronisieren"), portraits = Command("Porträts und Wappen …");
  sync.Controls.AddRange(new Control[] { where, chooseFolder, chooseGame, auto, now, syncState, pair, provider, portraits, forget });
  // Docking follows z-order, so the tree brought to the front is docked last and fills what the
  // right panel leaves.
  Controls.Add(tree); Controls.Add(sync); tree.BringToFront();
  tree.BeforeExpand += (s, e) => ExpandNode(e.Node);
  // Selecting a "more" node (tagged with an int offset) loads its page, because that node has no
  // children to expand.
  tree.AfterSelect += (s, e) => { if (e.Node.Tag is int) ExpandNode(e.Node); };
  // journalData is cleared before Changed saves the folder, so LoadJournal reads the new folder
  // and not a cached view.
  chooseFolder.Click += delegate { using (FolderBrowserDialog dialog = new FolderBrowserDialog { SelectedPath = folder }) if (dialog.ShowDialog(this) == DialogResult.OK) { folder = dialog.SelectedPath; journalData = null; Changed(); LoadJournal(); } };
  chooseGame.Click += delegate { using (OpenFileDialog dialog = new OpenFileDialog { Filter = "Programm (*.exe)|*.exe" }) if (dialog.ShowDialog(this) == DialogResult.OK) { gameExe = dialog.FileName; Changed(); } };
  auto.CheckedChanged += delegate { if (!configuring) Changed(); };
  now.Click += delegate { RequestSync(); };
  pair.Click += delegate { Login(); };
  provider.Click += delegate { Run(async () => {
   // The verifier stays in this process; only the code from the browser comes back, and both go to
   // the pairing call.
   string verifier = BrowserLogin.Verifier(); syncState.Text = "Anmeldung im Browser …";
   // Authorize blocks until the browser answers, so it runs on the pool to keep the window
   // responsive.
   string code = await Task.Run(() => BrowserLogin.Authorize(verifier, shutdown.Token));
   SaveDevice(await Api("connectorPairSh3", "", new Dictionary<string, object> { { "code", code }, { "verifier", verifier }, { "label", Environment.MachineName } }, shutdown.Token));
  }); };
  portraits.Click += delegate { PortraitStatusView(); };
  forget.Click += delegate { DropLink(false); };
  tray.Icon = Icon; tray.Visible = true; tray.DoubleClick += delegate { OpenWindow(); };
  tray.ContextMenuStrip = new ContextMenuStrip();
  tray.ContextMenuStrip.Items.Add("Öffnen", null, delegate { OpenWindow(); });
  tray.ContextMenuStrip.Items.Add("Beenden", null, delegate { ExitApp(); });
  FormClosing += HideToTray;
  // On close the shutdown token is cancelled before the timer, the wait registration, the tray,
  // the engine and the guard are disposed, so running steps see the cancellation.
  FormClosed += delegate { shutdown.Cancel(); timer.Dispose(); signal.Unregister(null); tray.Dispose(); engine.Dispose(); guard.Dispose(); };

  Dictionary<string, object> settings = new Dictionary<string, object>();
  // A missing or unreadable settings file leaves the dictionary empty, and all settings fall back
  // to defaults.
  try { settings = Daten.Json.Deserialize<Dictionary<string, object>>(File.ReadAllText(Path.Combine(home, "settings.json"))); } catch (Exception) {}
  object value;
  if (settings.TryGetValue("folder", out value)) folder = Convert.ToString(value);
  if (settings.TryGetValue("game", out value)) gameExe = Convert.ToString(value);
  // Only a JSON true turns sync on; configuring keeps this from writing the settings back at once.
  configuring = true; auto.Checked = settings.TryGetValue("auto", out value) && true.Equals(value); configuring = false;
  // Without device.bin, or when it cannot be unprotected for this user, the token stays empty and
  // the PC counts as not linked.
  try { token = Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(Path.Combine(home, "device.bin")), null, DataProtectionScope.CurrentUser)); } catch (Exception) {}
  if (gameExe != "") games.SetExecutable(gameExe);
  // The guard treats the game as possibly writing for 30000 ms after it was last seen running, and
  // after the connector's start.
  guard = new GameGuard(games.Probe, () => clock.ElapsedMilliseconds, 30000);
  // The hash of the last confirmed upload survives restarts through upload-hash.txt; the engine
  // gets it here and writes each new one back through the callback.
  string confirmed = ""; try { confirmed = File.ReadAllText(Path.Combine(home, "upload-hash.txt")).Trim(); } catch (IOException) {}
  // The open-file check applies only on Windows NT; elsewhere every snapshot counts as free.
  engine = new AutoSync(guard, new SafeSnapshot(Environment.OSVersion.Platform == PlatformID.Win32NT ? (Func<string[], bool>)WindowsFileUsers.AreFree : _ => true),
   () => clock.ElapsedMilliseconds, Send, ReportSync, SetPacket, confirmed, hash => File.WriteAllText(Path.Combine(home, "upload-hash.txt"), hash));
  // The engine raises rejections on its own threads, so they are marshalled to the UI before the
  // link is dropped.
  engine.DeviceRejected += key => Ui(() => RejectDevice(key));
  // The timeout of -1 waits without limit, and false re-arms the wait, so each later signal of the
  // handle opens this window again.
  signal = ThreadPool.RegisterWaitForSingleObject(wait, delegate { Ui(OpenWindow); }, null, -1, false);
  Configure(); RefreshState();
  // Test instances stop here, with no timer, no automatic reads and no start check against the
  // service.
  if (test) return;
  // The engine step runs on the pool; the journal is retried here only while none is loaded.
  timer.Tick += delegate { if (journalData == null) LoadJournal(); Task.Run(() => engine.Step(shutdown.Token)); };
  Load += delegate { timer.Start(); CheckStart(); };
 }

 static Label Caption(string text) { return new Label { Text = text, AutoSize = true, MaximumSize = new Size(270, 0), ForeColor = Color.White, Margin = new Padding(3, 6, 3, 6) }; }
 static Button Command(string text) { return new CommandButton { Text = text, Width = 270, Height = 32, BackColor = Face, ForeColor = Color.White, FlatStyle = FlatStyle.Flat }; }

 /// <summary>
 /// A start with the hidden flag creates the handle but shows no window until the tray or a
 /// second start asks for it.
 /// </summary>
 protected override void SetVisibleCore(bool value) {
  // The first show of a hidden start is turned into an invisible one, but the handle is created,
  // because BeginInvoke in Ui needs it for engine reports and the second-start signal.
  if (startHidden) { startHidden = false; value = false; if (!IsHandleCreated) CreateHandle(); }
  base.SetVisibleCore(value);
 }

 /// <summary>
 /// Marshals to the UI thread without waiting; once the handle is gone, the action is dropped.
 /// </summary>
 void Ui(Action action) { try { if (!IsDisposed) BeginInvoke(action); } catch (InvalidOperationException) {} }

 void Log(string text) {
  // Each line starts with the local time in sortable form; write errors are ignored so logging
  // never stops work.
  try { File.AppendAllText(Path.Combine(home, "diagnose.log"), DateTime.Now.ToString("s") + " " + text + Environment.NewLine); } catch (IOException) {}
 }

 /// <summary>
 /// Saves folder, game and automatic flag, then passes them to the engine and the buttons, in that
 /// order.
 /// </summary>
 void Changed() {
  if (gameExe != "") games.SetExecutable(gameExe);
  File.WriteAllText(Path.Combine(home, "settings.json"), Daten.Json.Serialize(new Dictionary<string, object> { { "folder", folder }, { "game", gameExe }, { "auto", auto.Checked } }));
  Configure(); RefreshState();
 }

 void Configure() {
  bool consent = CrewPortraits.LoadConsent(Path.Combine(home, "portrait-consent.txt"), false);
  // Portraits are read from the game's folder only with consent and a chosen game; otherwise
  // PortraitRoot is empty.
  engine.Configure(new SyncSettings { Root = folder, Token = token, Enabled = auto.Checked, PortraitRoot = consent && gameExe != "" ? Path.GetDirectoryName(gameExe) : "", PortraitMap = "" });
 }

 void RefreshState() {
  where.Text = "Spielstände: " + (folder == "" ? "nicht gewählt" : folder) + "\nSpiel: " + (gameExe == "" ? "SH3.exe" : gameExe);
  // For example, a verified PC shows a disabled "PC verbunden" and hides the browser button.
  pair.Text = verified ? "PC verbunden" : "PC mit E-Mail verbinden";
  pair.Enabled = !verified && !busy;
  provider.Text = rejected ? "PC erneut verbinden" : "PC im Browser verbinden";
  provider.Visible = !verified; provider.Enabled = !busy;
  forget.Visible = token != "";
 }

 /// <summary>
 /// If the key changed while the check ran, the result belongs to an old key and is ignored.
 /// </summary>
 void MarkVerified(string key) { if (key != token) return; verified = true; rejected = false; RefreshState(); }

 /// <summary>
 /// A rejection that names an older key comes late, after a new link, and is ignored.
 /// </summary>
 void RejectDevice(string key) { if (key == token) DropLink(true); }

 /// <summary>
 /// Forgets the device key. A rejection keeps the automatic preference so that a new link goes on
 /// where it stopped; an explicit logout also turns automatic sync off.
 /// </summary>
 void DropLink(bool rejection) {
  try { File.Delete(Path.Combine(home, "device.bin")); } catch (IOException) {}
  token = ""; verified = false; rejected = rejection;
  // The checkbox is unset with configuring on, because Changed below saves the new state once.
  if (!rejection) { configuring = true; auto.Checked = false; configuring = false; }
  syncState.Text = rejection ? new DeviceRejectedException().Message : "PC abgemeldet.";
  Log(syncState.Text); Changed();
 }

 void SaveDevice(Dictionary<string, object> device) {
  object value; string key = device != null && device.TryGetValue("device_token", out value) ? Convert.ToString(value) : "";
  // A response without device_token fails through Run and keeps the previous key.
  if (key == "") throw new IOException("Der Dienst hat keinen Geräteschlüssel geliefert.");
  // The key is encrypted for the current Windows user, so other accounts on this PC cannot read
  // device.bin.
  File.WriteAllBytes(Path.Combine(home, "device.bin"), ProtectedData.Protect(Encoding.UTF8.GetBytes(key), null, DataProtectionScope.CurrentUser));
  token = key; verified = true; rejected = false; syncState.Text = "PC verbunden."; Log(syncState.Text);
  Configure(); RefreshState();
 }

 /// <summary>
 /// Reports come from the engine's threads; while the PC is rejected the 401 stays in view.
 /// </summary>
 void ReportSync(string text) { Ui(() => { Log(text); if (!rejected) syncState.Text = text; }); }

 void RequestSync() {
  if (token == "") { ReportSync("Bitte zuerst diesen PC verbinden."); return; }
  // Request marks a sync as asked for; the step runs off the UI thread like a timer tick.
  engine.Request(); Task.Run(() => engine.Step(shutdown.Token));
 }

 async void Run(Func<Task> job) {
  // The key is captured at the start, so a rejection drops the link only if no new key was saved
  // meanwhile.
  string key = token; busy = true; RefreshState();
  try { await job(); }
  catch (DeviceRejectedException) { if (!IsDisposed) RejectDevice(key); }
  catch (Exception e) { if (!IsDisposed && !shutdown.IsCancellationRequested) { syncState.Text = e.Message; Log(e.Message); } }
  finally { busy = false; if (!IsDisposed) RefreshState(); }
 }

 /// <summary>
 /// Every call to the service goes through here: JSON in and out, the key as bearer token, and
 /// DeviceAccess deciding whether a 401 rejects this PC. Other failures carry the service's text.
 /// </summary>
 static async Task<Dictionary<string, object>> Api(string endpoint, string key, object body, CancellationToken cancel) {
  using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, apiBase + endpoint)) {
   // A string body such as "{}" is sent as is; any other object is serialized to JSON.
   request.Content = new StringContent(body as string ?? Daten.Json.Serialize(body), Encoding.UTF8, "application/json");
   // Without a key there is no Authorization header, as for login and pairing.
   if (key != "") request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", key);
   HttpResponseMessage response;
   try { response = await http.SendAsync(request, cancel).ConfigureAwait(false); }
   catch (HttpRequestException e) { throw new IOException("Alritra ist nicht erreichbar: " + e.Message, e); }
   using (response) {
    // A 401 is checked before the body is read, so a rejected key raises DeviceRejectedException
    // and not an IOException.
    DeviceAccess.CheckResponse(endpoint, key, response.StatusCode);
    Dictionary<string, object> result = null; object error;
    // A body that is not a JSON object leaves result null.
    try { result = Daten.Json.Deserialize<Dictionary<string, object>>(await response.Content.ReadAsStringAsync().ConfigureAwait(false)); } catch (ArgumentException) {} catch (InvalidOperationException) {}
    // For example, a 500 with {"error":"x"} gives "500: x"; without that field the reason phrase
    // is used.
    if (!response.IsSuccessStatusCode) throw new IOException((int)response.StatusCode + ": " + (result != null && result.TryGetValue("error", out error) ? error : response.ReasonPhrase));
    return result ?? new Dictionary<string, object>();
   }
  }
 }

 /// <summary>
 /// Uploads a packet, then asks which images the service holds; those hashes count as confirmed
 /// only for this exact packet.
 /// </summary>
 async Task Send(string packet, string key, CancellationToken cancel) {
  // The second argument tells the encoder whether the packet holds more than one career.
  await Api("connectorImportSh3", key, PacketTransport.Encode(packet, CrewPortraits.Careers(packet).Length > 1, cancel), cancel).ConfigureAwait(false);
  Dictionary<string, object> held = await Api("connectorPortraitSync", key, "{}", cancel).ConfigureAwait(false);
  // Acknowledgement files are named by the SHA-256 of the key, so each link keeps its own and the
  // key never appears in a file name.
  object hashes; string link = Daten.Hash(Encoding.UTF8.GetBytes(key));
  // If the answer has no hash list, an empty file is written, which counts as no confirmed images.
  File.WriteAllLines(Path.Combine(home, "portrait-ack-" + link + ".txt"), held.TryGetValue("hashes", out hashes) && hashes is IEnumerable ? ((IEnumerable)hashes).Cast<object>().Select(Convert.ToString) : new string[0]);
  // The packet's hash is written last; ConfirmedPortraitHashes trusts the list only while the
  // current payload has this hash.
  File.WriteAllText(Path.Combine(home, "portrait-packet-ack-" + link + ".txt"), Daten.Hash(Encoding.UTF8.GetBytes(packet)));
 }

 HashSet<string> ConfirmedPortraitHashes() {
  string link = Daten.Hash(Encoding.UTF8.GetBytes(token));
  try {
   // Returns null when no packet is loaded yet or the acknowledgement belongs to another packet.
   if (payload == "" || File.ReadAllText(Path.Combine(home, "portrait-packet-ack-" + link + ".txt")).Trim() != Daten.Hash(Encoding.UTF8.GetBytes(payload))) return null;
   return new HashSet<string>(File.ReadAllLines(Path.Combine(home, "portrait-ack-" + link + ".txt")).Select(l => l.Trim()).Where(l => l != ""));
  } catch (IOException) { return null; }
 }

 /// <summary>
 /// At start: the version data, then whether the stored key is still accepted, then an update if
 /// one is offered.
 /// </summary>
 void CheckStart() {
  Run(async () => {
   string key = token;
   Dictionary<string, object> status = await Api("getConnectorVersion", key, new Dictionary<string, object> { { "version", ConnectorVersion.Technical } }, shutdown.Token);
   // VerifyStoredLink may block on a protected call, so it runs on the pool; a rejection thrown
   // there reaches Run's catch and drops the link.
   if (await Task.Run(() => DeviceAccess.VerifyStoredLink(status, key, () => Api("sh3Orders", key, "{}", shutdown.Token).GetAwaiter().GetResult()))) MarkVerified(key);
   if (!ConnectorUpdater.IsNewer(status)) return;
   syncState.Text = "Update " + ConnectorUpdater.Target(status) + " wird geladen …";
   // The update is prepared inside the data folder; the app exits only after Launch returns.
   string dir = await Task.Run(() => ConnectorUpdater.Prepare(status, home, shutdown.Token));
   await Task.Run(() => ConnectorUpdater.Launch(dir));
   ExitApp();
  });
 }

 void Login() {
  using (Form dialog = new Form { Text = "PC mit E-Mail verbinden", BackColor = Back, ForeColor = Color.White, FormBorderStyle = FormBorderStyle.FixedDialog, StartPosition = FormStartPosition.CenterParent, ClientSize = new Size(300, 190), MinimizeBox = false, MaximizeBox = false }) {
   FlowLayoutPanel panel = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, Padding = new Padding(8) };
   TextBox email = new TextBox { Width = 270 }, password = new TextBox { Width = 270, UseSystemPasswordChar = true };
   Button ok = Command("Verbinden"); ok.DialogResult = DialogResult.OK; dialog.AcceptButton = ok;
   panel.Controls.AddRange(new Control[] { Caption("E-Mail"), email, Caption("Passwort"), password, ok });
   dialog.Controls.Add(panel);
   if (dialog.ShowDialog(this) != DialogResult.OK) return;
   // The e-mail is trimmed; the password is kept exactly as typed.
   string user = email.Text.Trim(), secret = password.Text;
   Run(async () => {
    Dictionary<string, object> session = await Api("auth/login", "", new Dictionary<string, object> { { "email", user }, { "password", secret } }, shutdown.Token);
    // If the login answer has no token, the value is null and the next call goes out with an empty
    // key, so without a bearer header.
    object value; session.TryGetValue("token", out value);
    // The session token only authorizes registration; what is stored is the device key from the
    // answer.
    SaveDevice(await Api("registerSh3Desktop", Convert.ToString(value), new Dictionary<string, object> { { "label", Environment.MachineName } }, shutdown.Token));
   });
  }
 }

 void PortraitStatusView() {
  string consentFile = Path.Combine(home, "portrait-consent.txt");
  // The counts use the last engine packet and only the confirmations made for that exact packet.
  CrewPortraits.PortraitStatus status = CrewPortraits.Count(payload, ConfirmedPortraitHashes());
  using (Form dialog = new Form { Text = "Porträts und Wappen", BackColor = BackColor, ForeColor = Color.White, FormBorderStyle = FormBorderStyle.FixedDialog, StartPosition = FormStartPosition.CenterParent, ClientSize = new Size(320, 260), MinimizeBox = false, MaximizeBox = false }) {
   FlowLayoutPanel panel = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, Padding = new Padding(8) };
   CheckBox consent = new ReadableCheckBox { Text = "Porträts und Wappen aus dem Spielordner hochladen", Width = 300, Height = 40, Checked = CrewPortraits.LoadConsent(consentFile, false) };
   // Each toggle writes "1" or "0" and reconfigures the engine at once, before the dialog closes.
   consent.CheckedChanged += delegate { File.WriteAllText(consentFile, consent.Checked ? "1" : "0"); Configure(); };
   Button close = Command("Schließen"); close.DialogResult = DialogResult.OK;
   panel.Controls.AddRange(new Control[] {
    Caption(status.Enriched ? "Porträts: " + status.PortraitsRecognized + " erkannt, " + status.PortraitsConfirmed + " bestätigt, " + status.PortraitsPending + " ausstehend" : "Noch keine Bilder im letzten Abgleich."),
    Caption("Wappen: " + status.EmblemsRecognized + " erkannt, " + status.EmblemsConfirmed + " bestätigt, " + status.EmblemsPending + " ausstehend"),
    Caption("Nicht verfügbar: " + status.Unavailable), consent, close });
   dialog.Controls.Add(panel);
   dialog.ShowDialog(this);
  }
 }

 /// <summary>
 /// Engine packets come from other threads; the latest one becomes payload and replaces the
 /// journal.
 /// </summary>
 void SetPacket(string packet) { Ui(() => { payload = packet; ShowJournal(packet); }); }

 void ShowJournal(string packet) { journalData = Daten.Json.Deserialize<Dictionary<string, object>>(packet); journalDirty = true; RenderJournal(); }

 /// <summary>
 /// The save folder is read directly only when the guard allows it; later packets from the
 /// engine replace the journal.
 /// </summary>
 async void LoadJournal() {
  string root = folder;
  // The guard is asked first, so the save folder is not read while the game runs or within its
  // grace time.
  if (root == "" || guard.Dangerous) return;
  // An empty dictionary marks a read in progress, so timer ticks do not start a second one.
  journalData = new Dictionary<string, object>();
  // The result is dropped if the window closed, the folder changed or an engine packet arrived
  // during the read.
  try { string packet = await Task.Run(() => Daten.Lesen(root)); if (!IsDisposed && root == folder && payload == "") ShowJournal(packet); }
  catch (Exception e) { journalData = null; ReportSync(e.Message); }
 }

 /// <summary>
 /// A value that is not a list gives no rows, and entries that are not dictionaries are skipped.
 /// </summary>
 static IEnumerable<Dictionary<string, object>> Rows(object list) { return (list as IEnumerable ?? new object[0]).OfType<Dictionary<string, object>>(); }
 static string Field(Dictionary<string, object> row, string key) { object value; return row.TryGetValue(key, out value) ? Convert.ToString(value) : ""; }

 /// <summary>
 /// Rebuilds the tree from journalData: careers and their files, each file with one empty child
 /// so that it can be expanded.
 /// </summary>
 void RenderJournal() {
  if (!journalDirty || journalData == null) return;
  journalDirty = false; tree.BeginUpdate(); tree.Nodes.Clear();
  object careers; journalData.TryGetValue("careers", out careers);
  foreach (Dictionary<string, object> career in Rows(careers)) {
   TreeNode node = tree.Nodes.Add(Field(career, "name")); object files; career.TryGetValue("files", out files);
   // Each file node gets one placeholder child with no Tag so it shows an expander; its Tag holds
   // the file's records.
   foreach (Dictionary<string, object> file in Rows(files)) { object records; file.TryGetValue("records", out records); node.Nodes.Add(new TreeNode(Field(file, "name"), new[] { new TreeNode() }) { Tag = records as IList ?? new object[0] }); }
  }
  tree.EndUpdate();
 }

 /// <summary>
 /// A file opens into its sections, a section into pages of 150 entries and one node for more;
 /// that node, when chosen, gives way to the next page.
 /// </summary>
 void ExpandNode(TreeNode node) {
  // The "more" node is removed before the next page is added, so the new entries follow the ones
  // already shown.
  if (node.Tag is int) { TreeNode section = node.Parent; node.Remove(); AddPage(section, (int)node.Tag); return; }
  IList rows = node.Tag as IList;
  // Only a node whose single child is an untagged placeholder is filled; nodes with no record list
  // are left alone.
  if (rows == null || node.Nodes.Count != 1 || node.Nodes[0].Tag != null) return;
  tree.BeginUpdate(); node.Nodes.Clear();
  // Careers are level 0 and files level 1, so a deeper node is a section and gets its first page.
  if (node.Level > 1) AddPage(node, 0);
  else {
   TreeNode section = null;
   foreach (Dictionary<string, object> row in Rows(rows)) {
    bool start = row.ContainsKey("section");
    // Records before the first header go under "Allgemein"; for example, k1, [A], k2 gives
    // "Allgemein" with k1 and "[A]" with k2.
    if (start || section == null) node.Nodes.Add(section = new TreeNode(start ? "[" + Field(row, "section") + "]" : "Allgemein", new[] { new TreeNode() }) { Tag = new List<object>() });
    // Header records open a node but are not listed as entries themselves.
    if (!start) ((List<object>)section.Tag).Add(row);
   }
  }
  tree.EndUpdate();
 }

 void AddPage(TreeNode section, int offset) {
  IList rows = (IList)section.Tag;
  for (int i = offset; i < rows.Count && i < offset + Page; i++) { Dictionary<string, object> row = (Dictionary<string, object>)rows[i]; section.Nodes.Add(Field(row, "key") + " = " + Field(row, "value")); }
  // With 400 entries the pages are 0–149 and 150–299 with a "more" node each, then 300–399 with
  // none.
  if (rows.Count > offset + Page) section.Nodes.Add(new TreeNode("Weitere Einträge …") { Tag = offset + Page });
 }

 void OpenWindow() { Show(); if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal; Activate(); }

 void HideToTray(object sender, FormClosingEventArgs e) {
  // Exit from the tray and Windows shutdown always close; otherwise the window hides while a job
  // runs or automatic sync is on.
  if (exiting || e.CloseReason == CloseReason.WindowsShutDown || !(busy || auto.Checked)) return;
  e.Cancel = true; Hide();
 }

 /// <summary>
 /// exiting is set before Close so HideToTray lets it through; if the form is still undisposed
 /// after Close, it is disposed here.
 /// </summary>
 void ExitApp() { exiting = true; shutdown.Cancel(); tray.Visible = false; Close(); if (!IsDisposed) Dispose(); }
}
