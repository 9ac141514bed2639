/*
 * Stands in for an SMTP server: a listener on a loopback port picked by the system accepts one
 * connection at a time on a background task. It answers each command with a success code and
 * records the lines of every DATA block in Mails. Tests read that queue through Next. Dispose
 * stops the listener, which makes the pending accept fail and ends the background loop.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace synchronizer.Tests.Notifications
{
    /// <summary>
    /// Stands in for an SMTP server in the tests: answers every command with success and keeps the
    /// DATA of each mail it receives.
    /// </summary>
    internal class SmtpSink : IDisposable
    {
        /// <summary>
        /// Port 0 lets the system choose a free port, so several sinks can run at the same time.
        /// </summary>
        private readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);

        public readonly BlockingCollection<string> Mails = new BlockingCollection<string>();

        public SmtpSink()
        {
            listener.Start();
            // Serve runs on a worker thread; while one client is being served, the next connection
            // waits in the listener's backlog.
            Task.Run(() => Serve());
        }

        /// <summary>
        /// Valid only after Start, which the constructor has already called.
        /// </summary>
        public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;

        /// <summary>The next mail received, or null after ten seconds.</summary>
        public string Next() => Mails.TryTake(out var mail, TimeSpan.FromSeconds(10)) ? mail : null;

        private void Serve()
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = listener.AcceptTcpClient();
                }
                catch (Exception)
                {
                    // Stop in Dispose makes the blocked accept throw; returning here is how the
                    // loop ends.
                    return;
                }

                using (client)
                using (var stream = client.GetStream())
                using (var reader = new StreamReader(stream, Encoding.ASCII))
                using (var writer = new StreamWriter(stream, Encoding.ASCII) { NewLine = "\r\n", AutoFlush = true })
                {
                    writer.WriteLine("220 sink");
                    string line;
                    // Null means the client closed the connection without sending QUIT.
                    while ((line = reader.ReadLine()) != null)
                    {
                        // Upper-cased so that commands match whatever case the client sends.
                        var command = line.ToUpperInvariant();
                        if (command.StartsWith("DATA"))
                        {
                            writer.WriteLine("354 go on");
                            var data = new StringBuilder();
                            // A line holding only "." ends the mail and is not stored. Other lines
                            // are kept exactly as sent, so leading dots are not removed.
                            while ((line = reader.ReadLine()) != null && line != ".")
                            {
                                data.AppendLine(line);
                            }
                            // Each DATA block becomes one entry, so two mails on one connection
                            // give two entries.
                            Mails.Add(data.ToString());
                            writer.WriteLine("250 kept");
                        }
                        else if (command.StartsWith("QUIT"))
                        {
                            writer.WriteLine("221 bye");
                            break;
                        }
                        else
                        {
                            // EHLO, MAIL FROM, RCPT TO and anything else get a plain 250, so a
                            // one-line EHLO reply advertises no extensions.
                            writer.WriteLine("250 ok");
                        }
                    }
                }
            }
        }

        public void Dispose() => listener.Stop();
    }
}
