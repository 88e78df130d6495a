/*
 * Builds one message from the command-line arguments and sends it either through an SMTP server or
 * by dropping it into a pickup folder, then prints the outcome. The sender is set first, then the
 * pickup folder is set or the server is connected, and only then is the message sent with or
 * without attachments. Any false result prints the mailer's error text and exits with 1. A wrong
 * argument shape exits with 2, and success exits with 0.
 */
using System;
using System.IO;
using System.Linq;
using GalvaLor;

namespace Example
{
    /// <summary>
    /// Plays the COM host's part: one RenvoVel, one message, then the result.
    /// </summary>
    internal static class Program
    {
        private static int Main(string[] args)
        {
            // SMTP mode needs 11 arguments: mode, HOST, PORT, ENCRYPTION, USER, PASSWORD, FROM,
            // FROMNAME, TO, SUBJECT and BODY; pickup mode needs 7.
            bool smtp = args.Length >= 11 && args[0] == "smtp";
            if (!smtp && !(args.Length >= 7 && args[0] == "pickup"))
            {
                Console.WriteLine("Example.exe smtp HOST PORT ENCRYPTION USER PASSWORD FROM FROMNAME TO SUBJECT BODY [FILE...]");
                Console.WriteLine("Example.exe pickup FOLDER FROM FROMNAME TO SUBJECT BODY [FILE...]");
                return 2;
            }

            // This is the index of FROM, so the rest of the code indexes the same fields in both
            // modes; in pickup mode FROM is at 2, TO at 4, BODY at 6, and files start at 7.
            int first = smtp ? 6 : 2;
            using (var mailer = new RenvoVel())
            {
                mailer.SetFromEmail(args[first], args[first + 1]);

                if (!smtp)
                {
                    mailer.SetPickupDirectory(args[1]);
                }
                else if (!mailer.ConnectToSmtpServer(args[1], int.Parse(args[2]), RenvoVel.GetEncryptionType(args[3]), args[4], args[5]))
                {
                    // Returning inside the using block still disposes the mailer before the exit
                    // code leaves Main.
                    return Failed(mailer);
                }

                // Every argument after BODY is a file path; in SMTP mode that is index 11 onward.
                string[] files = args.Skip(first + 5).ToArray();
                // Each path is boxed as object so the array matches the object-array overload, and
                // the recipient sees only the file's name without its folder.
                bool sent = files.Length == 0
                    ? mailer.SendMailWithoutAttachments(args[first + 2], args[first + 3], args[first + 4])
                    : mailer.SendMailWithAttachments(args[first + 2], args[first + 3], args[first + 4],
                        files.Select(file => (object) new Attachment { FileName = file, DisplayName = Path.GetFileName(file) }).ToArray());

                if (!sent)
                {
                    return Failed(mailer);
                }
            }

            Console.WriteLine("Sent.");
            return 0;
        }

        private static int Failed(RenvoVel mailer)
        {
            Console.WriteLine("Failed: " + mailer.GetErrorMessage);
            return 1;
        }
    }
}
