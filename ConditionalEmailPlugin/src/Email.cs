/*
 * Keeps a static queue of outgoing mail. EmailSetup stores the sender and SMTP settings, sendMail
 * builds an HTML message from them and only queues it, and SendPendingEmails later sends and
 * removes every queued message. EmailSetup has to run before sendMail, because the From address is
 * taken from the stored sender when the message is composed, not when it is sent.
 */
using System.Collections.Generic;
using System.Net.Mail;
using System.Net.Security;
using System;
using System.Net;
using System.Security.Cryptography.X509Certificates;

namespace ConditionalEmail_Plugin
{
    class Email
    {
        /// <summary>
        /// Shared by all callers through static state; messages go out in the order they were
        /// queued.
        /// </summary>
        static List<MailMessage> messggiPendenti = new List<MailMessage>();

        static string login = "";
        static string password = "";
        static string smtpServer = "";
        static int smtpport = 0;
        static bool ssl = false;
        static string mittente = "";
        static string emailMittente = "";

        public static void EmailSetup(string _mittente, string _emailMittente, string _login, string _password, string _smtpServer, int _port = 587, bool _ssl = true)
        {
            login = _login;
            password = _password;
            smtpServer = _smtpServer;
            smtpport = _port;
            ssl = _ssl;
            mittente = _mittente;
            emailMittente = _emailMittente;

        }

        /// <summary>
        /// Returns true only if every message handled in this call was sent, and returns true at
        /// once on an empty queue. The head is removed on success and on failure alike, so the loop
        /// always ends with the queue empty.
        /// </summary>
        public static bool SendPendingEmails()
        {
            bool inviate = true;

            while (messggiPendenti.Count > 0)
            {
                //effettua invio email
                SmtpClient smtp = new SmtpClient(smtpServer, smtpport);

                // A new client is built for each message from the current static settings. The two
                // branches differ only in EnableSsl, and both authenticate with the stored login.
                if (ssl)
                {
                    smtp.EnableSsl = true;
                    smtp.UseDefaultCredentials = false;
                    smtp.DeliveryMethod = SmtpDeliveryMethod.Network;

                    NetworkCredential SMTPUserInfo = new NetworkCredential(login, password);
                    smtp.Credentials = SMTPUserInfo;
                }
                else
                {
                    smtp.EnableSsl = false;
                    smtp.UseDefaultCredentials = false;
                    smtp.DeliveryMethod = SmtpDeliveryMethod.Network;

                    NetworkCredential SMTPUserInfo = new NetworkCredential(login, password);
                    smtp.Credentials = SMTPUserInfo;
                }
                
                try
                {
                    smtp.Send(messggiPendenti[0]);
                    Console.WriteLine(DateTime.Now.ToString() + " Email spedita a: " + messggiPendenti[0].To.ToString() + " - " + messggiPendenti[0].Subject);
                    messggiPendenti.RemoveAt(0);
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.ToString());
                    //il messaggio non spedito lascia la coda, il chiamante sa che non e' partito
                    messggiPendenti.RemoveAt(0);
                    inviate = false;
                }
                finally
                {
                    // Disposing in finally releases the client whether or not Send threw.
                    smtp.Dispose();
                }
            }

            return inviate;
        }

        public static bool sendMail(string emailDestinatario, string oggetto, string messaggio)
        {
            //componi messaggio
            MailMessage mail = new MailMessage();
            // The address doubles as its own display name. A malformed address makes the
            // MailAddress constructor throw before anything is queued.
            mail.To.Add(new MailAddress(emailDestinatario, emailDestinatario));
            mail.Subject = oggetto;
            mail.From = new MailAddress(emailMittente, mittente);
            mail.IsBodyHtml = true;
            mail.Body = messaggio;

            //accoda messaggio in coda
            messggiPendenti.Add(mail);

            return true;
        }


    }
}
