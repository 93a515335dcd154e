// Stand-in for the SMTP relay EmailService.cs sends through (System.Net.Mail.SmtpClient with
// EnableSsl): 127.0.0.1:2525, EHLO, STARTTLS with a self-signed certificate made at start (also
// written to <state>/smtp-cert.pem), AUTH LOGIN with the shop's mail credentials, MAIL/RCPT/DATA.
// Each message is stored with its envelope as <state>/mail/*.eml.
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace StandinServer
{
    public sealed class SmtpRelay
    {
        public const int Port = 2525;
        readonly string mailDir;
        readonly string user;
        readonly string password;
        readonly X509Certificate2 cert;
        readonly TcpListener listener = new(IPAddress.Loopback, Port);

        public SmtpRelay(string stateDir, string user, string password)
        {
            mailDir = Path.Combine(stateDir, "mail");
            this.user = user;
            this.password = password;

            using var rsa = RSA.Create(2048);
            var request = new CertificateRequest("CN=127.0.0.1", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            var san = new SubjectAlternativeNameBuilder();
            san.AddIpAddress(IPAddress.Loopback);
            san.AddDnsName("localhost");
            request.CertificateExtensions.Add(san.Build());
            request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, false));
            using var made = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
            cert = X509CertificateLoader.LoadPkcs12(made.Export(X509ContentType.Pkcs12), null);
            File.WriteAllText(Path.Combine(stateDir, "smtp-cert.pem"), made.ExportCertificatePem() + "\n");
            // Started here so a port already in use stops the server at start.
            listener.Start();
        }

        public async Task RunAsync(CancellationToken stop)
        {
            try
            {
                while (!stop.IsCancellationRequested)
                {
                    var client = await listener.AcceptTcpClientAsync(stop);
                    _ = Task.Run(() => SessionAsync(client));
                }
            }
            catch (OperationCanceledException)
            {
            }
            finally
            {
                listener.Stop();
            }
        }

        static (StreamReader, StreamWriter) Open(Stream s) =>
            (new StreamReader(s, Encoding.Latin1), new StreamWriter(s, Encoding.Latin1) { NewLine = "\r\n", AutoFlush = true });

        static string Address(string arg)
        {
            int start = arg.IndexOf('<'), end = arg.IndexOf('>', start + 1);
            return start >= 0 && end > start ? arg[(start + 1)..end] : arg[(arg.IndexOf(':') + 1)..].Trim();
        }

        static string Decode(string? b64)
        {
            try
            {
                return Encoding.UTF8.GetString(Convert.FromBase64String(b64 ?? ""));
            }
            catch (FormatException)
            {
                return "\0";
            }
        }

        async Task SessionAsync(TcpClient client)
        {
            using var _ = client;
            Stream stream = client.GetStream();
            var (reader, writer) = Open(stream);
            bool tls = false, authed = false;
            string? from = null;
            var rcpt = new List<string>();
            try
            {
                await writer.WriteLineAsync("220 127.0.0.1 stand-in ESMTP");
                while (await reader.ReadLineAsync() is string line)
                {
                    int space = line.IndexOf(' ');
                    string verb = (space < 0 ? line : line[..space]).ToUpperInvariant();
                    string arg = space < 0 ? "" : line[(space + 1)..].Trim();
                    switch (verb)
                    {
                        case "EHLO":
                            from = null;
                            rcpt.Clear();
                            await writer.WriteLineAsync("250-127.0.0.1 hello " + arg);
                            await writer.WriteLineAsync(tls ? "250-AUTH LOGIN" : "250-STARTTLS");
                            await writer.WriteLineAsync("250 8BITMIME");
                            break;
                        // HELO keeps the current sender and recipients, unlike RFC 5321, where
                        // HELO resets the transaction just as EHLO does.
                        case "HELO":
                            await writer.WriteLineAsync("250 127.0.0.1");
                            break;
                        case "STARTTLS":
                            if (tls)
                            {
                                await writer.WriteLineAsync("503 5.5.1 TLS already active");
                                break;
                            }
                            await writer.WriteLineAsync("220 2.0.0 Ready to start TLS");
                            var ssl = new SslStream(stream);
                            await ssl.AuthenticateAsServerAsync(cert);
                            stream = ssl;
                            (reader, writer) = Open(stream);
                            tls = true;
                            from = null;
                            rcpt.Clear();
                            break;
                        case "AUTH":
                            if (!tls)
                            {
                                await writer.WriteLineAsync("538 5.7.11 Encryption required for requested authentication mechanism");
                                break;
                            }
                            string[] parts = arg.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                            if (parts.Length == 0 || !parts[0].Equals("LOGIN", StringComparison.OrdinalIgnoreCase))
                            {
                                await writer.WriteLineAsync("504 5.5.4 Only AUTH LOGIN is supported");
                                break;
                            }
                            string? name = parts.Length > 1 ? parts[1] : null;
                            if (name == null)
                            {
                                await writer.WriteLineAsync("334 VXNlcm5hbWU6");
                                name = await reader.ReadLineAsync();
                            }
                            await writer.WriteLineAsync("334 UGFzc3dvcmQ6");
                            string? pass = await reader.ReadLineAsync();
                            // A second AUTH is run again and a wrong one clears the login, whereas
                            // RFC 4954 answers 503 once a session is authenticated.
                            authed = Decode(name) == user && Decode(pass) == password;
                            await writer.WriteLineAsync(authed ? "235 2.7.0 Authentication successful" : "535 5.7.8 Authentication credentials invalid");
                            break;
                        case "MAIL":
                            if (!authed)
                            {
                                await writer.WriteLineAsync("530 5.7.0 Authentication required");
                                break;
                            }
                            from = Address(arg);
                            rcpt.Clear();
                            await writer.WriteLineAsync("250 2.1.0 OK");
                            break;
                        case "RCPT":
                            if (from == null)
                            {
                                await writer.WriteLineAsync("503 5.5.1 MAIL first");
                                break;
                            }
                            rcpt.Add(Address(arg));
                            await writer.WriteLineAsync("250 2.1.5 OK");
                            break;
                        case "DATA":
                            if (from == null || rcpt.Count == 0)
                            {
                                await writer.WriteLineAsync("503 5.5.1 RCPT first");
                                break;
                            }
                            await writer.WriteLineAsync("354 End data with <CR><LF>.<CR><LF>");
                            var data = new StringBuilder();
                            while (await reader.ReadLineAsync() is string dl && dl != ".")
                            {
                                data.Append(dl.StartsWith('.') ? dl[1..] : dl).Append("\r\n");
                            }
                            string file = Store(from, rcpt, data.ToString());
                            await writer.WriteLineAsync("250 2.0.0 OK queued as " + file);
                            from = null;
                            rcpt.Clear();
                            break;
                        case "RSET":
                            from = null;
                            rcpt.Clear();
                            await writer.WriteLineAsync("250 2.0.0 OK");
                            break;
                        case "NOOP":
                            await writer.WriteLineAsync("250 2.0.0 OK");
                            break;
                        case "QUIT":
                            await writer.WriteLineAsync("221 2.0.0 Bye");
                            return;
                        default:
                            await writer.WriteLineAsync("502 5.5.2 Command not recognized");
                            break;
                    }
                }
            }
            catch (Exception ex) when (ex is IOException or AuthenticationException or ObjectDisposedException)
            {
                Console.WriteLine("smtp: session ended: " + ex.Message);
            }
        }

        /// <summary>
        /// Writes the envelope as X-Envelope-* headers followed by the raw message, then moves the
        /// finished file into place so a reader never sees a partial .eml.
        /// </summary>
        string Store(string from, List<string> rcpt, string data)
        {
            string name = $"{DateTime.UtcNow:yyyyMMdd-HHmmss-fff}-{Guid.NewGuid().ToString("N")[..8]}.eml";
            string path = Path.Combine(mailDir, name);
            string envelope = $"X-Envelope-From: <{from}>\r\nX-Envelope-To: {string.Join(", ", rcpt.Select(r => "<" + r + ">"))}\r\n";
            File.WriteAllText(path + ".tmp", envelope + data, Encoding.Latin1);
            File.Move(path + ".tmp", path);
            Console.WriteLine("smtp: stored " + path);
            return name;
        }
    }
}
