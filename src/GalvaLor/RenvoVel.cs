/*
 * Builds plain-text email with MimeKit and either sends it through a MailKit SMTP connection or
 * writes it as an .eml file into a pickup folder. SetFromEmail supplies the sender and
 * ConnectToSmtpServer opens the shared _smtpClient; the send methods then build a message from the
 * recipient string, subject, body and optional files and pick a route from _deliveryMethod. For
 * one Office 365 host, sign-in uses an OAuth2 token from MSAL with a per-user token cache; other
 * hosts use a user name and password. Failures are caught and their text is kept in _errorMessage
 * for GetErrorMessage, while unexpected exception types are recorded and rethrown.
 */
using System;
using System.Collections.Generic;
using System.EnterpriseServices;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Mail;
using System.Net.Security;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Authentication;
using System.Threading.Tasks;
using MailKit;
using MailKit.Security;
using Microsoft.Identity.Client;
using Microsoft.Identity.Client.Extensions.Msal;
using MimeKit;
using SaslException = MailKit.Security.SaslException;
using AuthenticationException = MailKit.Security.AuthenticationException;
using SslHandshakeException = MailKit.Security.SslHandshakeException;
using SmtpClient = MailKit.Net.Smtp.SmtpClient;

namespace GalvaLor
{
    /// <summary>
    /// Exposed to COM under a fixed GUID, so registered clients keep finding the class only while
    /// that GUID stays unchanged.
    /// </summary>
    [Transaction(TransactionOption.Required)]
    [Guid("6635FC21-EFAE-3833-85F5-E41F6F832E58")]
    [ComVisible(true)]
    public class RenvoVel : IDisposable
    {
        /// <summary>
        /// Callers pass these as plain ints: GetEncryptionType produces them and GetOptions reads
        /// them back. Value 1 is not defined, and any undefined value, like 1, maps to no
        /// encryption.
        /// </summary>
        public enum EncryptionType
        {
            None = 0,
            SSLOrTLS = 2,
            STARTTLS = 3,
            Auto = 4
        }

        private readonly char[] _sep = { ' ', ';', ',' };

        /// <summary>
        /// Application (client) id sent to MSAL in GetAuthTokenAsync when the OAuth2 token is
        /// requested.
        /// </summary>
        private readonly string _clientId = "246efca5-422b-484b-b5e0-da4e3d04d95b";

        /// <summary>
        /// Message built by CreateEmail. Dispose releases it.
        /// </summary>
        private MimeMessage _mailMsg;
        private string _fromEmail;
        private string _fromDisplayName;
        private string _errorMessage;
        private string _pickupFolder;
        /// <summary>
        /// The default value of SmtpDeliveryMethod is Network, so sends go to the SMTP server until
        /// SetPickupDirectory changes this. No other shown member writes it back.
        /// </summary>
        private SmtpDeliveryMethod _deliveryMethod;

        /// <summary>
        /// Shared connection created by ConnectToSmtpServer and used by SendToSmtpServer,
        /// IsConnected and DisconnectServer. It stays null until a connect attempt gets past its
        /// first steps.
        /// </summary>
        private SmtpClient _smtpClient;

        /// <summary>
        /// Dispose(false) returns at once, so the finalizer releases nothing itself. Cleanup
        /// happens only through an explicit Dispose call.
        /// </summary>
        ~RenvoVel()
        {
            Dispose(false);
        }

        /// <summary>
        /// Sends QUIT and closes the socket if still connected, then releases the client, the
        /// CreateEmail message and the assembly-resolve hook added by SendMailWithAttachments.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            // free managed resources
            if (!disposing) return;
            if (_smtpClient != null)
            {
                if (_smtpClient.IsConnected)
                {
                    _smtpClient.Disconnect(true);
                }

                _smtpClient.Dispose();
            }

            _mailMsg?.Dispose();

            // Removing a handler that was never added has no effect, so this is harmless when no
            // send happened.
            AppDomain.CurrentDomain.AssemblyResolve -= CurrentDomain_AssemblyResolve;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        public void SetFromEmail(string fromEmail, string fromDisplayName)
        {
            if (fromEmail == null) throw new ArgumentNullException(nameof(fromEmail));

            _fromEmail = fromEmail.Trim();

            // A null display name throws after _fromEmail has already been updated.
            if (fromDisplayName == null) throw new ArgumentNullException(nameof(fromDisplayName));

            _fromDisplayName = fromDisplayName.Trim();
        }

        /// <summary>
        /// TLS callback that accepts a server certificate only when the platform reports no name,
        /// chain or availability errors.
        /// </summary>
        private static bool ValidateServerCertificate(object sender, System.Security.Cryptography.X509Certificates.X509Certificate certificate, System.Security.Cryptography.X509Certificates.X509Chain chain, SslPolicyErrors errors)
        {
            if (sender == null)
            {
                throw new ArgumentNullException(nameof(sender));
            }

            return errors == SslPolicyErrors.None;
        }

        /// <summary>
        /// Returns true once connected and, when required, authenticated. On a handled failure it
        /// returns false and leaves the reason in _errorMessage. The secure argument takes the
        /// EncryptionType values described at GetOptions.
        /// </summary>
        public bool ConnectToSmtpServer(string host, int port, int secure, string userName, string password)
        {
            if (host == null) throw new ArgumentNullException(nameof(host));

            try
            {
                // Only this host, compared case-insensitively, takes the OAuth2 path. Every other
                // host uses password sign-in, and authentication is skipped when userName is
                // blank. A client from an earlier call is disconnected and released first.
                DisconnectServer();
                _smtpClient?.Dispose();
                if (!host.Equals("smtp.office365.com", StringComparison.CurrentCultureIgnoreCase))
                {
                    // Restricts the handshake to TLS 1.2 or 1.3 and routes certificate checks
                    // through ValidateServerCertificate.
                    _smtpClient = new SmtpClient { ServerCertificateValidationCallback = (sender, certificate, chain, errors) => ValidateServerCertificate(sender, certificate, chain, errors), SslProtocols = SslProtocols.Tls13 | SslProtocols.Tls12 };
                    // The port is passed unchanged, so it must match the mode. For example,
                    // SslOnConnect expects an implicit-TLS port, and StartTls expects a plain port
                    // that then upgrades.
                    _smtpClient.Connect(host, port, GetOptions(secure));
                    if (!string.IsNullOrWhiteSpace(userName))
                        _smtpClient.Authenticate(userName, password);
                    return true;
                }

                // .Result blocks until sign-in finishes, which can include an interactive prompt.
                // The sign-in runs on the thread pool, so its awaits never wait for the caller's
                // blocked synchronization context. Failures arrive wrapped in AggregateException
                // and are handled by that catch below.
                var authenticationResult = Task.Run(() => GetAuthTokenAsync(userName)).Result;

                // Null comes back from GetAuthTokenAsync when no cached account or user name was
                // available, or when the user cancelled a message-only interactive prompt.
                if (authenticationResult == null)
                {
                    _errorMessage = "Unable to get Auth Token";
                    return false;
                }

                // The SASL user is the account name carried in the token, not the userName
                // argument, so the two can differ.
                SaslMechanism oauth2 = new SaslMechanismOAuth2(authenticationResult.Account.Username,
                    authenticationResult.AccessToken);

                // The client is built only after a token exists, so a failed sign-in leaves
                // _smtpClient null and a later SendToSmtpServer returns false.
                _smtpClient = new SmtpClient
                    { ServerCertificateValidationCallback = (sender, certificate, chain, errors) => ValidateServerCertificate(sender, certificate, chain, errors), SslProtocols = SslProtocols.Tls13 | SslProtocols.Tls12 };
                _smtpClient.Connect(host, port, GetOptions(secure));
                _smtpClient.Authenticate(oauth2);
                return true;
            }
            catch (ArgumentNullException ex)
            {
                // Derived exception types are caught before their bases, for example
                // ArgumentNullException before ArgumentException and ObjectDisposedException
                // before InvalidOperationException. Reordering would send them to the wrong
                // branch.
                _errorMessage = "Argument Null Exception: " + ex.Message;
            }
            catch (ArgumentOutOfRangeException ex)
            {
                _errorMessage = "Argument Out Of Range Exception: " + ex.Message;
            }
            catch (ArgumentException ex)
            {
                _errorMessage = "Argument Exception: " + ex.Message;
            }
            catch (ObjectDisposedException ex)
            {
                _errorMessage = "Object Disposed Exception: " + ex.Message;
            }
            catch (InvalidOperationException ex)
            {
                _errorMessage = "Invalid Operation Exception: " + ex.Message;
            }
            catch (NotSupportedException ex)
            {
                _errorMessage = "Not Supported Exception: " + ex.Message;
            }
            catch (OperationCanceledException ex)
            {
                _errorMessage = "Operation Canceled Exception: " + ex.Message;
            }
            catch (SocketException ex)
            {
                _errorMessage = "Socket Exception: " + ex.Message;
            }
            catch (SslHandshakeException ex)
            {
                _errorMessage = "SSL Handshake Exception: " + ex.Message;
            }
            catch (System.IO.IOException ex)
            {
                _errorMessage = "I/O Exception: " + ex.Message;
            }
            catch (MailKit.Net.Smtp.SmtpCommandException ex)
            {
                _errorMessage = "SMTP Command Exception: " + ex.Message;
            }
            catch (MailKit.Net.Smtp.SmtpProtocolException ex)
            {
                _errorMessage = "SMTP Protocol Exception: " + ex.Message;
            }
            catch (SaslException ex)
            {
                _errorMessage = "SASL Authentication Exception: " + ex.Message;
            }
            catch (AuthenticationException ex)
            {
                _errorMessage = "Authentication Exception: " + ex.Message;
            }
            catch (ProtocolException ex)
            {
                _errorMessage = "Protocol Exception: " + ex.Message;
            }
            catch (AggregateException ex)
            {
                // Reached through .Result above. Only the first inner exception's message is kept.
                _errorMessage = "Exception: " + ex.InnerException.Message;
            }
            catch (Exception ex)
            {
                // Exception types not listed above are recorded and then rethrown, so the caller
                // sees them instead of a false return.
                _errorMessage = "Exception: " + ex.Message;
                throw;
            }
            return false;
        }

        /// <summary>
        /// Returns a token for SMTP.Send, or null. It tries a silent lookup in the persisted cache
        /// first and falls back to an interactive sign-in only when MSAL says UI is needed.
        /// </summary>
        private async Task<AuthenticationResult> GetAuthTokenAsync(string userName)
        {
            // This sets a process-wide default that affects every later ServicePointManager-based
            // connection, not just this sign-in.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

            AuthenticationResult authenticationResult = null;

            // The "common" tenant lets both work or school accounts and personal Microsoft
            // accounts sign in.
            PublicClientApplicationOptions publicClientApplicationOptions = new PublicClientApplicationOptions { ClientId = _clientId, TenantId = "common" };

            // The token cache lives in a file under the user's profile, with keyring or keychain
            // storage on Linux and macOS, so a sign-in carries over between runs and instances.
            var storageProperties = new StorageCreationPropertiesBuilder(
                    "callarex_msal_cache.txt",
                    MsalCacheHelper.UserRootDirectory)
                .WithLinuxKeyring(
                    "GalvaLor.RenvoVel",
                    "default",
                    "GalvaLor token cache",
                    new KeyValuePair<string, string>("Version", "1"),
                    new KeyValuePair<string, string>("ProductGroup", "Callarex"))
                .WithMacKeyChain(
                    "callarex_msal_service",
                    "callarex_msal_account")
                .Build();

            // Create PublicClientApplication and initialize token cache
            IPublicClientApplication pca = PublicClientApplicationBuilder.CreateWithApplicationOptions(publicClientApplicationOptions)
                .WithDefaultRedirectUri()
                .Build();

            // offline_access asks for a refresh token, which lets later silent calls succeed
            // without prompting.
            var scopes = new string[] { "email", "offline_access", "https://outlook.office.com/SMTP.Send" };

            // This hooks up the cross-platform cache into MSAL
            var cacheHelper = await MsalCacheHelper.CreateAsync(storageProperties);
            // Registration must come before GetAccountsAsync, otherwise the account list would not
            // include accounts saved by earlier runs.
            cacheHelper.RegisterCache(pca.UserTokenCache);

            //Attempt to get token from cache
            IAccount accountToLogin = (await pca.GetAccountsAsync()).FirstOrDefault();

            try
            {
                // If a cached account exists try to use that as the login token
                if (accountToLogin != null)
                {
                    // Try to get an already cached token for the account
                    authenticationResult = await pca.AcquireTokenSilent(scopes, accountToLogin).ExecuteAsync();
                }

                // When a user name is given, this second silent call replaces any result from the
                // cached account. If no account is cached and userName is empty, neither call runs
                // and null is returned.
                if (!string.IsNullOrEmpty(userName))
                {
                    // Try to get an already cached token with the username
                    authenticationResult = await pca.AcquireTokenSilent(scopes, userName).ExecuteAsync();
                }
            }
            catch (MsalUiRequiredException ex)
            {
                // A MsalUiRequiredException happened on AcquireTokenSilent.
                // This indicates you need to call AcquireTokenInteractive to acquire a token

                switch (ex.Classification)
                {
                    // For a message-only classification, a user cancel is swallowed, leaving the
                    // result null. Other MSAL client errors propagate.
                    case UiRequiredExceptionClassification.MessageOnly:
                        try
                        {
                            authenticationResult = await pca.AcquireTokenInteractive(scopes).ExecuteAsync();
                        }
                        catch (MsalClientException ex1) when (ex1.ErrorCode == "authentication_canceled")
                        {
                            // User canceled sign-in 
                        }
                        break;

                    // Other classifications go straight to interactive sign-in, and any failure
                    // there propagates to ConnectToSmtpServer.
                    default:
                        authenticationResult = await pca.AcquireTokenInteractive(scopes).ExecuteAsync();
                        break;
                }
            }

            // MSAL exceptions other than MsalUiRequiredException from the silent calls are not
            // caught here and surface as the inner exception in ConnectToSmtpServer.
            return authenticationResult;
        }

        /// <summary>
        /// Maps the int form of EncryptionType to a MailKit mode, for example 3 gives StartTls.
        /// </summary>
        private static SecureSocketOptions GetOptions(int secure)
        {
            if (secure == (int) EncryptionType.SSLOrTLS)
            {
                return SecureSocketOptions.SslOnConnect;
            }

            if (secure == (int) EncryptionType.STARTTLS)
            {
                return SecureSocketOptions.StartTls;
            }

            if (secure == (int) EncryptionType.Auto)
            {
                return SecureSocketOptions.Auto;
            }

            // 0, 1 and any out-of-range value fall through to an unencrypted connection.
            return SecureSocketOptions.None;
        }

        /// <summary>
        /// Changes where messages go: after this call, every send writes a file into the folder
        /// instead of using the SMTP connection. No shown member switches back to network delivery.
        /// </summary>
        public void SetPickupDirectory(string pickupFolder)
        {
            _deliveryMethod = SmtpDeliveryMethod.SpecifiedPickupDirectory;
            _pickupFolder = pickupFolder;
        }


        /// <summary>
        /// Passing null attachments makes the body a single text part rather than a multipart.
        /// </summary>
        public bool SendMailWithoutAttachments(string toEmail, string subject, string body)
        {
            return SendMailWithAttachments(toEmail, subject, body, null);
        }

        /// <summary>
        /// When the loader cannot match the requested identity of
        /// System.Runtime.CompilerServices.Unsafe, for instance because of a version difference, it
        /// hands back the copy this assembly was built against.
        /// </summary>
        private static Assembly CurrentDomain_AssemblyResolve(object sender, ResolveEventArgs args)
        {
            var assemblyName = new AssemblyName(args.Name);

            if (assemblyName.Name == "System.Runtime.CompilerServices.Unsafe")
            {
                return typeof(System.Runtime.CompilerServices.Unsafe).Assembly;
            }

            // Null lets normal resolution continue, or fail, for every other assembly.
            return null; // No special handling here
        }

        /// <summary>
        /// Each element is used dynamically and must expose FileName and DisplayName at run time. A
        /// missing member throws from the runtime binder. Parse failures and file-open failures are
        /// not caught here and reach the caller.
        /// </summary>
        public bool SendMailWithAttachments(string toEmail, string subject, string body, object[] attachments)
        {
            // The handler is detached first, so repeated sends keep one subscription.
            AppDomain.CurrentDomain.AssemblyResolve -= CurrentDomain_AssemblyResolve;
            // This is really needed for MailKit to correctly use Microsoft Oauth2! I hate that
            AppDomain.CurrentDomain.AssemblyResolve += CurrentDomain_AssemblyResolve;

            // Disposing the message closes the attachment files it opened.
            using var message = new MimeMessage();
            // The From header uses the values from SetFromEmail.
            message.From.Add(new MailboxAddress(_fromDisplayName, _fromEmail));
            if (toEmail == null) throw new ArgumentNullException(nameof(toEmail));

            foreach (string email in toEmail.Split(_sep, StringSplitOptions.RemoveEmptyEntries))
            {
                message.To.Add(MailboxAddress.Parse(email));
            }

            message.Subject = subject;

            TextPart textPart = new TextPart("plain") { Text = body };

            // Null gives a text-only body. An empty array still produces a multipart/mixed body
            // holding just the text part.
            if (attachments == null)
            {
                message.Body = textPart;
            }
            else
            {
                Multipart mpart = new Multipart("mixed");
                mpart.Add(textPart);

                foreach (dynamic attachment in attachments)
                {
                    // Entries with a blank file name are skipped silently, not treated as errors.
                    if (!string.IsNullOrWhiteSpace(attachment.FileName))
                    {
                        // The file opens here and stays open until the message is disposed. The
                        // name shown to recipients comes from DisplayName, not from the path.
                        MimePart part = new MimePart
                        {
                            Content = new MimeContent(File.OpenRead(attachment.FileName),
                                ContentEncoding.Default),
                            ContentDisposition = new ContentDisposition(ContentDisposition.Attachment),
                            ContentTransferEncoding = ContentEncoding.Base64,
                            FileName = attachment.DisplayName
                        };

                        mpart.Add(part);
                    }
                }

                message.Body = mpart;
            }

            // Pickup delivery takes precedence. Network delivery goes through SendToSmtpServer.
            if (_deliveryMethod == SmtpDeliveryMethod.SpecifiedPickupDirectory)
            {
                return SendToPickupDirectory(message, _pickupFolder);
            }

            if (_deliveryMethod == SmtpDeliveryMethod.Network)
            {
                return SendToSmtpServer(message);
            }

            // Any other delivery method value reaches this line and returns true without writing
            // or sending anything.
            return true;
        }

        /// <summary>
        /// Same steps as SendMailWithAttachments but with typed Attachment items. It does not
        /// attach the AssemblyResolve handler.
        /// </summary>
        public bool SendMailWithAttachmentsSE(string toEmail, string subject, string body,
            IReadOnlyCollection<Attachment> attachments)
        {
            // Disposing the message closes the attachment files it opened.
            using var message = new MimeMessage();
            message.From.Add(new MailboxAddress(_fromDisplayName, _fromEmail));
            if (toEmail == null) throw new ArgumentNullException(nameof(toEmail));

            foreach (string email in toEmail.Split(_sep, StringSplitOptions.RemoveEmptyEntries))
            {
                message.To.Add(MailboxAddress.Parse(email));
            }

            message.Subject = subject;

            TextPart textPart = new TextPart("plain") {Text = body};

            if (attachments == null)
            {
                message.Body = textPart;
            }
            else
            {
                Multipart mpart = new Multipart("mixed");
                mpart.Add(textPart);

                // A null element in the collection throws a NullReferenceException when FileName
                // is read.
                foreach (Attachment attachment in attachments)
                {
                    if (!string.IsNullOrWhiteSpace(attachment.FileName))
                    {
                        MimePart part = new MimePart
                        {
                            Content = new MimeContent(File.OpenRead(attachment.FileName),
                                ContentEncoding.Default),
                            ContentDisposition = new ContentDisposition(ContentDisposition.Attachment),
                            ContentTransferEncoding = ContentEncoding.Base64,
                            FileName = attachment.DisplayName
                        };

                        mpart.Add(part);
                    }
                }

                message.Body = mpart;
            }

            if (_deliveryMethod == SmtpDeliveryMethod.SpecifiedPickupDirectory)
            {
                return SendToPickupDirectory(message, _pickupFolder);
            }

            if (_deliveryMethod == SmtpDeliveryMethod.Network)
            {
                return SendToSmtpServer(message);
            }

            return true;
        }

        /// <summary>
        /// Writes the message as a new GUID-named .eml file and returns true. Loop exits are only
        /// the returns below or an exception, for example when the folder path is null.
        /// </summary>
        private static bool SendToPickupDirectory(MimeMessage message, string pickupDirectory)
        {
            // Do local SMTP pickup for later examination or re-send
            string destination;
            // A GUID name rarely collides, but when it does the loop simply draws a new one.
            while (true)
            {
                var guid = Guid.NewGuid();
                // The GUID's default format gives names like "<32 hex digits in groups>.eml"
                // directly inside the folder.
                destination = Path.Combine(pickupDirectory, guid + ".eml");
                if (File.Exists(destination))
                {
                    continue;
                }

                bool created = false;
                try
                {
                    // CreateNew fails with IOException if the file appeared after the Exists
                    // check, so an existing file is never overwritten.
                    using (var stream = new FileStream(destination, FileMode.CreateNew))
                    {
                        created = true;
                        message.WriteTo(stream);
                        return true;
                    }
                }
                catch (IOException)
                {
                    // A file this call created holds a partial message, so it is removed. Otherwise
                    // an existing file means a name collision, so the loop retries. Any other I/O
                    // failure, such as a missing folder or a failed write, returns false without
                    // setting the error message.
                    if (created)
                    {
                        File.Delete(destination);
                        return false;
                    }

                    if (!File.Exists(destination))
                    {
                        return false;
                    }
                }
            }
        }

        /// <summary>
        /// Sends through the connection opened by ConnectToSmtpServer. Returns false with no error
        /// text when no connect attempt has built a client yet.
        /// </summary>
        private bool SendToSmtpServer(MimeMessage message)
        {
            if (_smtpClient == null)
            {
                return false;
            }

            try
            {
                // A client that exists but is disconnected or not signed in throws one of the
                // MailKit service exceptions caught below.
                _smtpClient.Send(message);
                return true;
            }
            catch (NullReferenceException ex)
            {
                _errorMessage = "Null Reference Exception: " + ex.Message;
            }
            catch (ArgumentNullException ex)
            {
                _errorMessage = "Argument Null Exception: " + ex.Message;
            }
            catch (ObjectDisposedException ex)
            {
                _errorMessage = "Object Disposed Exception: " + ex.Message;
            }
            catch (ServiceNotConnectedException ex)
            {
                _errorMessage = "Service Not Connected Exception: " + ex.Message;
            }
            catch (ServiceNotAuthenticatedException ex)
            {
                _errorMessage = "Service Not Authenticated Exception: " + ex.Message;
            }
            catch (InvalidOperationException ex)
            {
                _errorMessage = "Invalid Operation Exception: " + ex.Message;
            }
            catch (OperationCanceledException ex)
            {
                _errorMessage = "Operation Canceled Exception: " + ex.Message;
            }
            catch (System.IO.IOException ex)
            {
                _errorMessage = "I/O Exception: " + ex.Message;
            }
            catch (CommandException ex)
            {
                _errorMessage = "Command Exception: " + ex.Message;
            }
            catch (ProtocolException ex)
            {
                _errorMessage = "Protocol Exception: " + ex.Message;
            }
            catch (Exception ex)
            {
                // As in ConnectToSmtpServer, exception types not listed are recorded and rethrown.
                _errorMessage = "Exception: " + ex.Message;
                throw;
            }

            return false;
        }

        /// <summary>
        /// False both before any connect and after DisconnectServer or a dropped connection.
        /// </summary>
        public bool IsConnected()
        {
            return ((_smtpClient != null) && _smtpClient.IsConnected);
        }

        /// <summary>
        /// Sends QUIT before closing and keeps the client object, which the next
        /// ConnectToSmtpServer releases and replaces.
        /// </summary>
        public void DisconnectServer()
        {
            if (IsConnected())
            {
                _smtpClient.Disconnect(true);
            }
        }


        /// <summary>
        /// Builds a text-only message into _mailMsg, replacing any earlier one, and reports address
        /// problems as false plus a message instead of throwing.
        /// </summary>
        public bool CreateEmail(string toEmail, string subject, string body)
        {
            bool returnValue = true;

            // The new message is assigned before parsing, so after a failure _mailMsg holds a
            // partly filled message.
            _mailMsg = new MimeMessage();
            try
            {
                _mailMsg.From.Add(new MailboxAddress(_fromDisplayName, _fromEmail));
                if (toEmail == null) throw new ArgumentNullException(nameof(toEmail));

                foreach (string email in toEmail.Split(_sep, StringSplitOptions.RemoveEmptyEntries))
                {
                    _mailMsg.To.Add(MailboxAddress.Parse(email));
                }

                _mailMsg.Subject = subject;

                _mailMsg.Body = new TextPart("plain") { Text = body };
            }
            catch (ArgumentNullException ex)
            {
                _errorMessage = "Argument Null Exception: " + ex.Message;
                returnValue = false;
            }
            catch (ArgumentException ex)
            {
                _errorMessage = "Argument Exception: " + ex.Message;
                returnValue = false;
            }
            catch (FormatException ex)
            {
                // MailboxAddress.Parse signals a malformed address with a ParseException, which
                // derives from FormatException and ends up here.
                _errorMessage = "Format Exception: " + ex.Message;
                returnValue = false;
            }

            return returnValue;
        }

        /// <summary>
        /// Holds the text of the most recent handled failure. Successful calls do not clear it, so
        /// read it only after a false return.
        /// </summary>
        public string GetErrorMessage => _errorMessage;

        /// <summary>
        /// Turns a setting string into the int that ConnectToSmtpServer expects. For example, "
        /// starttls " is uppercased and trimmed to "STARTTLS", which gives 3.
        /// </summary>
        public static int GetEncryptionType(string encryptionType)
        {
            if (encryptionType == null) throw new ArgumentNullException(nameof(encryptionType));

            encryptionType = encryptionType.ToUpper(CultureInfo.InvariantCulture).Trim();
            EncryptionType returnValue;

            switch (encryptionType)
            {
                // All four spellings select implicit TLS on connect, value 2.
                case "SSL/TLS":
                case "SSLORTLS":
                case "SSL":
                case "TLS":
                    returnValue = EncryptionType.SSLOrTLS;
                    break;
                case "STARTTLS":
                    returnValue = EncryptionType.STARTTLS;
                    break;
                case "AUTO":
                    returnValue = EncryptionType.Auto;
                    break;
                // Anything unrecognised, including an empty string or "NONE", gives 0, which means
                // no encryption.
                default:
                    returnValue = EncryptionType.None;
                    break;
            }

            return (int) returnValue;
        }
    }
}
