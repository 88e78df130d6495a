/*
 * Tests the mailer against a real SMTP server process, which the fixture starts once for the whole
 * class and which stores received mail as Maildir files. The tests also use a temporary pickup
 * folder that is created for each test. Every test gets a fresh mailer with the sender already
 * set, and Dispose releases that mailer and deletes the folder. Delivered messages are parsed with
 * MimeKit to check recipients, sender, subject, body and attachment bytes. Failures are checked
 * through the false return values and the prefix of GetErrorMessage.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using MimeKit;
using Xunit;

namespace GalvaLor.Tests
{
    /// <summary>
    /// Debian's aiosmtpd on a free loopback port, keeping what it receives in a new Maildir.
    /// </summary>
    public sealed class SmtpServerFixture : IDisposable
    {
        private readonly Process _server;

        public SmtpServerFixture()
        {
            Maildir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Port = FreePort();
            // The server listens only on loopback at the chosen port, and the Mailbox handler
            // writes each received message under Maildir, whose new subfolder the tests read.
            _server = Process.Start(new ProcessStartInfo("/usr/bin/python3",
                $"-m aiosmtpd -n -l 127.0.0.1:{Port} -c aiosmtpd.handlers.Mailbox {Maildir}") { UseShellExecute = false });

            // Polls until the server accepts a connection, retrying every 100 ms. After 100 failed
            // attempts (about 10 seconds), or once the process has exited, the filter no longer
            // matches and the SocketException fails the fixture's construction.
            for (int attempt = 0; ; attempt++)
            {
                try
                {
                    // The connection only probes readiness and is closed at once.
                    using (new TcpClient("127.0.0.1", Port)) return;
                }
                catch (SocketException) when (attempt < 100 && !_server.HasExited)
                {
                    Thread.Sleep(100);
                }
            }
        }

        public int Port { get; }

        public string Maildir { get; }

        /// <summary>
        /// Binding port 0 lets the operating system choose a free port. Stopping the listener
        /// releases it, so nothing is listening on the returned number.
        /// </summary>
        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint) listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public void Dispose()
        {
            // The server is killed before its Maildir is deleted, and the delete is recursive.
            if (!_server.HasExited) _server.Kill();
            _server.Dispose();
            Directory.Delete(Maildir, true);
        }
    }

    /// <summary>
    /// xUnit shares one fixture, and therefore one server, across the class but creates a new
    /// instance for each test, so the constructor and Dispose run around every test.
    /// </summary>
    public class RenvoVelTests : IClassFixture<SmtpServerFixture>, IDisposable
    {
        private readonly SmtpServerFixture _server;
        private readonly string _folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        private readonly RenvoVel _mailer = new RenvoVel();

        public RenvoVelTests(SmtpServerFixture server)
        {
            _server = server;
            Directory.CreateDirectory(_folder);
            // The padded values show that the mailer trims them, because the sent message's From
            // address comes out without spaces.
            _mailer.SetFromEmail(" sender@example.org ", " Sender ");
        }

        public void Dispose()
        {
            _mailer.Dispose();
            Directory.Delete(_folder, true);
        }

        [Fact]
        public void SmtpSendsToEveryRecipientAndDisconnects()
        {
            // Encryption 0 with empty credentials connects without any sign-in.
            Assert.True(_mailer.ConnectToSmtpServer("127.0.0.1", _server.Port, 0, "", ""));
            Assert.True(_mailer.IsConnected());

            // Semicolons, commas and spaces all separate addresses, which yields three To entries
            // in their given order.
            Assert.True(_mailer.SendMailWithoutAttachments("a@example.org; b@example.org,c@example.org", "Greetings", "Plain body"));

            // Exactly one stored file shows that all three recipients got a single message.
            string received = Assert.Single(Directory.GetFiles(Path.Combine(_server.Maildir, "new")));
            using (var message = MimeMessage.Load(received))
            {
                Assert.Equal(new[] { "a@example.org", "b@example.org", "c@example.org" }, message.To.Mailboxes.Select(m => m.Address));
                Assert.Equal("sender@example.org", message.From.Mailboxes.Single().Address);
                Assert.Equal("Greetings", message.Subject);
                // TrimEnd absorbs the line ending that the transmitted text may gain.
                Assert.Equal("Plain body", ((TextPart) message.Body).Text.TrimEnd());
            }

            _mailer.DisconnectServer();
            Assert.False(_mailer.IsConnected());
        }

        [Fact]
        public void PickupFolderGetsComStyleAttachments()
        {
            string file = WriteFile();
            _mailer.SetPickupDirectory(_folder);

            // An object array is passed the way a COM caller would pass it, and the
            // whitespace-only FileName entry is dropped.
            Assert.True(_mailer.SendMailWithAttachments("a@example.org", "Report", "See attached", new object[]
            {
                new Attachment { FileName = file, DisplayName = "report.bin" },
                new Attachment { FileName = " ", DisplayName = "skipped.bin" }
            }));

            AssertPickedUpWithOneAttachment(file);
        }

        [Fact]
        public void PickupFolderGetsTypedAttachments()
        {
            string file = WriteFile();
            _mailer.SetPickupDirectory(_folder);

            // The typed list overload skips an empty FileName in the same way.
            Assert.True(_mailer.SendMailWithAttachmentsSE("a@example.org", "Report", "See attached", new List<Attachment>
            {
                new Attachment { FileName = file, DisplayName = "report.bin" },
                new Attachment { FileName = "", DisplayName = "skipped.bin" }
            }));

            AssertPickedUpWithOneAttachment(file);
        }

        [Fact]
        public void CreateEmailReportsMalformedAddress()
        {
            Assert.True(_mailer.CreateEmail("a@example.org", "Subject", "Body"));

            // One malformed address among valid ones fails the whole call with a Format Exception
            // message.
            Assert.False(_mailer.CreateEmail("a@example.org; a@@example.org", "Subject", "Body"));
            Assert.StartsWith("Format Exception", _mailer.GetErrorMessage);
        }

        /// <summary>
        /// Surrounding spaces are ignored, and an unrecognised name maps to 0, the value the other
        /// tests pass for a plain connection.
        /// </summary>
        [Theory]
        [InlineData("ssl/tls", 2)]
        [InlineData(" StartTLS ", 3)]
        [InlineData("auto", 4)]
        [InlineData("plain", 0)]
        public void GetEncryptionTypeMapsNames(string name, int expected)
        {
            Assert.Equal(expected, RenvoVel.GetEncryptionType(name));
        }

        [Fact]
        public void ConnectFailuresReturnFalseWithTheirCause()
        {
            // Nothing listens on a fresh free port, so the connection is refused.
            Assert.False(_mailer.ConnectToSmtpServer("127.0.0.1", SmtpServerFixture.FreePort(), 0, "", ""));
            Assert.StartsWith("Socket Exception", _mailer.GetErrorMessage);

            // Credentials sent to this server, which offers no sign-in, end in a Not Supported
            // Exception message.
            Assert.False(_mailer.ConnectToSmtpServer("127.0.0.1", _server.Port, 0, "user", "secret"));
            Assert.StartsWith("Not Supported Exception", _mailer.GetErrorMessage);

            // Encryption 2 against the plain server fails, and the mailer is left disconnected.
            Assert.False(_mailer.ConnectToSmtpServer("127.0.0.1", _server.Port, 2, "", ""));
            Assert.False(_mailer.IsConnected());
        }

        [Fact]
        public void SendingFailsWithoutConnectionOrFolder()
        {
            // A fresh mailer with neither a connection nor a pickup folder refuses to send.
            Assert.False(_mailer.SendMailWithoutAttachments("a@example.org", "Subject", "Body"));

            // A pickup folder that does not exist makes the send fail.
            _mailer.SetPickupDirectory(Path.Combine(_folder, "missing"));
            Assert.False(_mailer.SendMailWithoutAttachments("a@example.org", "Subject", "Body"));
        }

        [Fact]
        public void OfficeSignInFailureReturnsOnAThreadWithASynchronizationContext()
        {
            // The flag starts as true so that the assertion proves the call itself returned false.
            bool connected = true;
            // A background thread and the 30-second Join turn a hang into a failed assertion
            // without keeping the test process alive.
            var caller = new Thread(() =>
            {
                // This context drops every posted callback, so a connect that waits on a
                // continuation posted to it would never return.
                SynchronizationContext.SetSynchronizationContext(new BlockedContext());
                connected = _mailer.ConnectToSmtpServer("smtp.office365.com", 587, 3, "someone@example.org", "");
            }) { IsBackground = true };
            caller.Start();

            Assert.True(caller.Join(TimeSpan.FromSeconds(30)), "the connect did not return");
            Assert.False(connected);
            Assert.NotNull(_mailer.GetErrorMessage);
        }

        /// <summary>
        /// A UI thread's context: what is posted to it waits until the thread is free, which a
        /// blocked call never makes it.
        /// </summary>
        private sealed class BlockedContext : SynchronizationContext
        {
            /// <summary>
            /// Discards the callback without running it.
            /// </summary>
            public override void Post(SendOrPostCallback d, object state)
            {
            }
        }

        private string WriteFile()
        {
            string file = Path.Combine(_folder, "source.bin");
            // The content includes bytes above 127, which checks that binary data survives the
            // transfer encoding.
            File.WriteAllBytes(file, new byte[] { 0, 1, 2, 250, 255 });
            return file;
        }

        private void AssertPickedUpWithOneAttachment(string file)
        {
            // The attachment file is closed again once the send returns.
            File.Open(file, FileMode.Open, FileAccess.ReadWrite, FileShare.None).Dispose();

            // Exactly one .eml file must appear, and the source file does not match the pattern.
            string eml = Assert.Single(Directory.GetFiles(_folder, "*.eml"));
            using (var message = MimeMessage.Load(eml))
            {
                var mixed = Assert.IsType<Multipart>(message.Body);
                Assert.Equal("mixed", mixed.ContentType.MediaSubtype);
                // A mixed body with two parts proves that the body text comes first and that only
                // the one attachment with a real path was added.
                Assert.Equal(2, mixed.Count);
                Assert.Equal("See attached", Assert.IsType<TextPart>(mixed[0]).Text);

                var part = Assert.IsType<MimePart>(mixed[1]);
                // The attachment carries the DisplayName, not the source file's name.
                Assert.Equal("report.bin", part.FileName);
                using (var content = new MemoryStream())
                {
                    // Decoding undoes the transfer encoding, so the bytes can be compared with the
                    // source file.
                    part.Content.DecodeTo(content);
                    Assert.Equal(File.ReadAllBytes(file), content.ToArray());
                }
            }
        }
    }
}
