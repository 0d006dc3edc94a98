/*
 * Pairs a device through a browser login. A random state and a challenge derived from the caller's
 * verifier are sent in a login URL that opens in the default browser. A listener on a random
 * loopback port then waits up to ten minutes for the browser to call back with the same state and
 * either a code or a cancel flag. Verifier supplies the secret that the caller keeps and later
 * passes to Authorize.
 */
using System;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web;

internal static class BrowserLogin
{
    /// <summary>
    /// Produces lowercase hex with two characters per byte, so 32 bytes become 64 characters.
    /// </summary>
    static string Hex(byte[] bytes) { return BitConverter.ToString(bytes).Replace("-", "").ToLowerInvariant(); }

    /// <summary>
    /// The 32 bytes come from the cryptographic generator. They serve as both the state and the
    /// verifier.
    /// </summary>
    static string RandomSecret()
    {
        byte[] bytes = new byte[32];
        using (RandomNumberGenerator crypto = RandomNumberGenerator.Create()) crypto.GetBytes(bytes);
        return Hex(bytes);
    }

    // The verifier itself must never leave the user's device.
    public static string Authorize(string verifier, CancellationToken cancel)
    {
        // The state ties the callback to this attempt. Requests carrying any other state are
        // ignored.
        string state = RandomSecret();
        string challenge;
        // The challenge is the lowercase hex SHA-256 of the verifier's ASCII bytes.
        using (SHA256 sha = SHA256.Create())
            challenge = Hex(sha.ComputeHash(Encoding.ASCII.GetBytes(verifier)));

        // Port 0 lets the system pick a free port, and the listener is bound to loopback only.
        TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        listener.ExclusiveAddressUse = true;
        listener.Start(4);
        try
        {
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            string returnPage = "https://portal.example/mein-uboot/bugtorpedoraum?sh3connect=1&port=" + port + "&state=" + state +
                                "&challenge=" + challenge;
            // The returnTo parameter carries the escaped path and query of the callback page.
            string url = "https://portal.example/login?returnTo=" + Uri.EscapeDataString(new Uri(returnPage).PathAndQuery);
            // Mono on Linux no longer hands a URL to the desktop's opener, so xdg-open is called there.
            Process.Start(Environment.OSVersion.Platform == PlatformID.Unix ? new ProcessStartInfo("xdg-open", url) : new ProcessStartInfo(url) { UseShellExecute = true });

            // A single ten-minute budget covers both the waits for a connection and the reads.
            Stopwatch total = Stopwatch.StartNew();
            while (total.Elapsed < TimeSpan.FromMinutes(10))
            {
                cancel.ThrowIfCancellationRequested();
                // Polling Pending with a 100 ms wait lets cancellation end the wait quickly, and
                // Accept is never left blocking.
                if (!listener.Pending()) { cancel.WaitHandle.WaitOne(100); continue; }
                using (TcpClient client = listener.AcceptTcpClient())
                {
                    // With these timeouts a stalled connection throws IOException after 1.5
                    // seconds. The catch below swallows it and the loop keeps waiting.
                    client.ReceiveTimeout = 1500;
                    client.SendTimeout = 1500;
                    try
                    {
                        NetworkStream stream = client.GetStream();
                        byte[] buffer = new byte[8192];
                        int used = 0;
                        // Reading stops at the blank line that ends the headers, at end of stream,
                        // or when 8192 bytes are full.
                        while (used < buffer.Length && total.Elapsed < TimeSpan.FromMinutes(10))
                        {
                            cancel.ThrowIfCancellationRequested();
                            int n = stream.Read(buffer, used, buffer.Length - used);
                            if (n == 0) break;
                            used += n;
                            if (Encoding.ASCII.GetString(buffer, 0, used).Contains("\r\n\r\n")) break;
                        }
                        string request = Encoding.ASCII.GetString(buffer, 0, used);
                        string[] lines = request.Split(new[] { "\r\n" }, StringSplitOptions.None);
                        string[] start = lines[0].Split(' ');
                        if (!request.Contains("\r\n\r\n") || start.Length != 3 || start[0] != "GET" ||
                            !start[1].StartsWith("/alritra?", StringComparison.Ordinal) ||
                            !Array.Exists(lines, x => x.Equals("Host: 127.0.0.1:" + port, StringComparison.OrdinalIgnoreCase)))
                            continue;

                        NameValueCollection query = HttpUtility.ParseQueryString(start[1].Substring("/alritra?".Length));
                        if (query["state"] != state) continue;
                        string code = query["code"];
                        bool stopped = query["cancel"] == "1";
                        // Unless the request cancels, the code must be exactly 32 uppercase hex
                        // characters, so lowercase hex is rejected.
                        if (!stopped && !Regex.IsMatch(code ?? "", "^[0-9A-F]{32}$")) continue;
                        byte[] reply = Encoding.UTF8.GetBytes(
                            "HTTP/1.1 200 OK\r\nContent-Type: text/plain; charset=utf-8\r\nCache-Control: no-store\r\nReferrer-Policy: no-referrer\r\nConnection: close\r\n\r\n" +
                            "Zum Alritra-Connector zurückkehren. Dort erscheint das Ergebnis.");
                        // The reply is written before the method returns or throws, so the browser
                        // shows the page in both cases.
                        stream.Write(reply, 0, reply.Length);
                        // A cancel from the browser ends the method as a cancellation rather than
                        // a timeout.
                        if (stopped) throw new OperationCanceledException("Verbindung abgebrochen.");
                        return code;
                    }
                    catch (IOException) { /* Ignore stalled or malformed local browser requests. */ }
                }
            }
            throw new TimeoutException("Die Anmeldung ist abgelaufen. Bitte erneut verbinden.");
        }
        finally { listener.Stop(); }
    }

    /// <summary>
    /// Authorize sends only the hash of this value, so the caller must keep it for the later
    /// exchange.
    /// </summary>
    public static string Verifier() { return RandomSecret(); }
}
