/*
 * Drives a real Connector window through reflection on its private fields and methods, running the
 * whole scenario inside the form's Shown handler once Application.Run has started the message
 * loop. It checks journal tree rendering under load, hide and restore, packet-scoped portrait
 * acknowledgements, the portrait dialog, pairing and logout states on a minimum-size window, and
 * hide-on-close while a background task runs. A failed check throws, is printed and ends the
 * message loop with the exit code left at 1; only a full pass sets 0. A temporary data folder is
 * created first and deleted after the loop returns.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

internal class UiTest {
  /// <summary>
  /// Throwing lets the handler's single catch stop the run at the first broken expectation.
  /// </summary>
  static void Check(bool ok, string text) { if (!ok) throw new Exception(text); }
  /// <summary>
  /// GetField and GetMethod return null for an unknown name, so a renamed private member shows up
  /// as a NullReferenceException. Exceptions raised inside an invoked method arrive wrapped in a
  /// TargetInvocationException.
  /// </summary>
  static FieldInfo Field(string n) { return typeof(Connector).GetField(n, BindingFlags.Instance | BindingFlags.NonPublic); }
  static object Call(Connector f, string n, params object[] args) {
    return typeof(Connector).GetMethod(n, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(f, args);
  }
  internal static int Run() {
    Console.WriteLine("UI test start");
    Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false);
    int code = 1; bool started = false;
    string folder = Path.Combine(Path.GetTempPath(), "ff-ui-data-" + Guid.NewGuid().ToString("N"));
    Directory.CreateDirectory(folder);
    using (var wait = new EventWaitHandle(false, EventResetMode.AutoReset)) {
      var form = new Connector(false, wait, true);
      try {
        Console.WriteLine("Constructed");
        form.Shown += async (s, e) => {
          // The flag makes sure the scenario starts only once even if Shown is raised again.
          if (started) return; started = true;
          try {
            Console.WriteLine("Shown");
            var tree = (TreeView)Field("tree").GetValue(form);
            // One career with one file holding 30000 records makes rebuild cost measurable; the
            // loop below times 100 rebuilds.
            var rows = Enumerable.Range(0, 30000).Select(i => (object)new System.Collections.Generic.Dictionary<string,object>{ { "key", "CrewField"+i }, { "value", "Mannschaft "+i } }).ToArray();
            object[] fileList = new object[]{ new System.Collections.Generic.Dictionary<string,object>{ { "name","Crew.cfg" }, { "records", rows } } };
            object[] careerList = new object[]{ new System.Collections.Generic.Dictionary<string,object>{ { "name","Test-Kaleun" }, { "files", fileList } } };
            var data = new System.Collections.Generic.Dictionary<string,object> { { "careers", careerList } };
            Field("journalData").SetValue(form, data);
            var performance = Stopwatch.StartNew();
            for (int i = 0; i < 100; i++) {
              // Marking the journal dirty before every render forces a rebuild. The checks then
              // show that old nodes are replaced, not appended, and that expanding down to the
              // file node yields 151 children rather than 30000.
              Field("journalDirty").SetValue(form, true);
              Call(form, "RenderJournal");
              Check(tree.Nodes.Count == 1 && tree.Nodes[0].Nodes.Count == 1, "refresh accumulates nodes");
              Call(form, "ExpandNode", tree.Nodes[0].Nodes[0]);
              Call(form, "ExpandNode", tree.Nodes[0].Nodes[0].Nodes[0]);
              Check(tree.Nodes[0].Nodes[0].Nodes[0].Nodes.Count == 151, "page limit");
            }
            Console.WriteLine("100 refreshes / 30000 records: {0} ms; no node growth; page max 151", performance.ElapsedMilliseconds);
            // Hiding must keep the form alive, because the tray later restores the same instance.
            form.Hide(); Check(!form.IsDisposed && !form.Visible, "minimize/hide");
            Call(form, "OpenWindow"); Check(form.Visible, "tray restore");
            // Twenty more hide and restore cycles check that repeated restores do not fail.
            for (int i = 0; i < 20; i++) { form.Hide(); Call(form, "OpenWindow"); }
            string payload = "{\"careers\":[{\"name\":\"Test-Kaleun\",\"files\":[{\"name\":\"Crew.cfg\",\"records\":[{\"key\":\"Name\",\"value\":\"Hans Müller\"}]}]}]}";
            Call(form, "SetPacket", payload);
            // SetPacket's effects are read only after a 50 ms yield to the message loop.
            await Task.Delay(50);
            Check(((string)Field("payload").GetValue(form)).Contains("Hans Müller"), "snapshot payload");
            Check(tree.Nodes.Count == 1, "snapshot tree shape");
            string home = (string)Field("home").GetValue(form);
            string tok = "local-ui-test-token";
            Field("token").SetValue(form, tok);
            // Both acknowledgement files are named by Daten.Hash of the UTF-8 token bytes, so they
            // belong to this link.
            string linkHash = Daten.Hash(Encoding.UTF8.GetBytes(tok));
            File.WriteAllText(Path.Combine(home, "portrait-ack-" + linkHash + ".txt"), "test-image-hash");
            // The image-ack file alone must not confirm anything. Once the packet-ack file holds
            // the hash of the exact current payload, the set contains test-image-hash.
            Check(Call(form, "ConfirmedPortraitHashes") == null, "asset cache must not confirm a new packet");
            string packetAck = Path.Combine(home, "portrait-packet-ack-" + linkHash + ".txt");
            File.WriteAllText(packetAck, Daten.Hash(Encoding.UTF8.GetBytes(payload)));
            Check(((System.Collections.Generic.HashSet<string>)Call(form, "ConfirmedPortraitHashes")).Contains("test-image-hash"), "current packet ack");
            // One trailing space changes the payload hash, so the stored ack no longer matches and
            // the result is null again.
            Field("payload").SetValue(form, payload + " ");
            Check(Call(form, "ConfirmedPortraitHashes") == null, "different packet must remain pending");
            Field("payload").SetValue(form, payload);
            Field("gameExe").SetValue(form, Path.Combine(folder, "SH3.exe"));
            Field("folder").SetValue(form, folder);
            Exception modalError = null;
            bool modalSeen = false;
            // PortraitStatusView blocks in a modal dialog, so a UI-thread timer polls every 100 ms
            // for a second open form. It checks that form, stores any failure for later and closes
            // it, which lets the blocked call return.
            var closeModal = new System.Windows.Forms.Timer { Interval = 100 };
            try {
            closeModal.Tick += (a, b) => {
              var modal = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f != form);
              if (modal == null) return;
              try {
                modalSeen = true;
                Check(modal.BackColor == form.BackColor, "portrait dialog contrast");
                var children = modal.Controls[0].Controls.Cast<Control>().ToArray();
                Check(!children.Any(c => c is TextBox || c is ComboBox), "manual image selection returned");
                Check(children.OfType<CheckBox>().Count() == 1, "single consent control");
              } catch (Exception modalException) { modalError = modalException; }
              closeModal.Stop();
              modal.Close();
            };
            closeModal.Start();
            Call(form, "PortraitStatusView");
            } finally { closeModal.Dispose(); }
            Check(modalSeen && modalError == null, "automatic portrait dialog: " + modalError);
            Console.WriteLine("PASS: packet-scoped image acknowledgement; automatic image status without file selection");
            Size oldSize = form.Size;
            form.Size = form.MinimumSize;
            var connection = (FlowLayoutPanel)Field("sync").GetValue(form);
            var pair = (Button)Field("pair").GetValue(form);
            var relink = (Button)Field("provider").GetValue(form);
            var automatic = (CheckBox)Field("auto").GetValue(form);
            var syncState = (Label)Field("syncState").GetValue(form);
            string grant = Path.Combine(home, "device.bin");
            // An invalid grant in device.bin stands for a cached key that the server has not
            // accepted.
            File.WriteAllText(grant, "invalid-test-grant");
            // the CheckBox event must not accidentally enable syncing in a restored UI
            Field("configuring").SetValue(form, true);
            automatic.Checked = true;
            Field("configuring").SetValue(form, false);
            // With only the cached grant, RefreshState must not show the connected label;
            // MarkVerified with the token must show it.
            Call(form, "RefreshState");
            Check(pair.Text != "PC verbunden", "cached key presented as a verified PC");
            Call(form, "MarkVerified", tok);
            Check(pair.Text == "PC verbunden", "valid key not acknowledged");
            // The settings pane must be scrolled to its buttons.
            connection.ScrollControlIntoView((Control)Field("forget").GetValue(form));
            // Rejecting the current token must delete device.bin and clear the token but keep the
            // automatic preference, the folder and the tree. The background ReportSync that
            // follows must not hide the 401 status or the relink and pair buttons.
            Call(form, "RejectDevice", tok);
            Call(form, "ReportSync", "Warte auf stabile Spielstände …");
            await Task.Delay(150);
            Check(!File.Exists(grant) && (string)Field("token").GetValue(form) == "", "invalid grant retained");
            Check(automatic.Checked && (string)Field("folder").GetValue(form) == folder && tree.Nodes.Count == 1, "lost local settings or career tree");
            // At minimum window size, the relink button has to lie inside the connection panel's
            // client area.
            Check(relink.Visible && relink.Enabled && relink.Text == "PC erneut verbinden" && relink.Top >= 0 && relink.Bottom <= connection.ClientSize.Height && relink.Right <= connection.ClientSize.Width, "relink out of view");
            Check(pair.Visible && pair.Enabled && pair.Text.Contains("E-Mail") && syncState.Text.Contains("401"), "recovery hidden by background reporting");
            // The token must never appear in diagnose.log.
            Check(!File.ReadAllText(Path.Combine(home, "diagnose.log")).Contains(tok), "grant written to log");

            // A screenshot of the relink state is saved to the temp folder for manual inspection.
            Call(form, "RequestSync"); form.Refresh(); await Task.Delay(150);
            using (var graph = new Bitmap(form.Width, form.Height)) {
              using (var g = Graphics.FromImage(graph)) g.CopyFromScreen(form.Location, Point.Empty, form.Size);
              graph.Save(Path.Combine(Path.GetTempPath(), "ff22-link-test.png"));
            }

            // A late invalid-key response must not erase the newly verified
            // connection from the completed pairing.
            string newToken = new string('x', 43);
            // SaveDevice installs a new 43-character token. The rejection that follows names the
            // old token, so the new grant, the token and the hidden relink button must all
            // survive.
            Call(form, "SaveDevice", new System.Collections.Generic.Dictionary<string,object>{ { "device_token", newToken } });
            Call(form, "RejectDevice", tok);
            Check(File.Exists(grant) && (string)Field("token").GetValue(form) == newToken && !relink.Visible, "late 401 erased new connection");

            Check(automatic.Checked && pair.Text == "PC verbunden" && !syncState.Text.Contains("401"), "reconnect kept old status");
            // DropLink(false) is the explicit logout: the grant is removed, automatic sync is
            // unchecked and relink is shown without a 401 message.
            Call(form, "DropLink", false);
            Check(!File.Exists(grant) && !automatic.Checked && relink.Visible && !syncState.Text.Contains("401"), "explicit disconnect failed");
            form.Size = oldSize;
            Console.WriteLine("PASS: visible reconnect on small window, account replacement, automatic preference, manual logout");
            form.PerformLayout();
            form.Refresh();
            await Task.Delay(250);
            using (var bitmap = new Bitmap(form.Width, form.Height)) {
              using (var g = Graphics.FromImage(bitmap)) g.CopyFromScreen(form.Location, Point.Empty, form.Size);
              bitmap.Save(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ui.png"));
            }
            // Busy close is hide-to-tray and automatic sync must keep state.
            var stop = (CancellationTokenSource)Field("shutdown").GetValue(form);
            // The task would wait 30 s but is cancelled by the form's shutdown source, so the
            // printed exit time shows whether ExitApp ends it promptly.
            async Task Busy() { await Task.Delay(30000, stop.Token); }
            Call(form, "Run", (Func<Task>)Busy);
            Check((bool)Field("busy").GetValue(form), "background task must be active");
            // Closing while busy must only hide the form and leave the shutdown source
            // uncancelled.
            form.Close();
            Check(!form.IsDisposed && !stop.IsCancellationRequested, "X should hide and preserve automatic sync");
            Call(form, "OpenWindow");
            performance.Restart(); Call(form, "ExitApp");
            Check(stop.IsCancellationRequested, "shutdown cancellation");
            Check(form.IsDisposed, "X while busy did not dispose");
            Console.WriteLine("Busy exit: {0} ms", performance.ElapsedMilliseconds);
            code = 0;
          } catch (Exception error) { Console.WriteLine(error); form.Dispose(); Application.ExitThread(); }
        };
        Application.Run(form);
      } finally { form.Dispose(); }
    }
    // This runs only after the message loop has ended, so nothing in the form still uses the
    // folder.
    Directory.Delete(folder, true);
    return code;
  }
}
