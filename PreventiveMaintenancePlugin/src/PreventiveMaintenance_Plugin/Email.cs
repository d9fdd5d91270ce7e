/*
 * Queues HTML mail messages in a static list shared by every caller and sends them over SMTP on
 * demand. EmailSetup stores sender and account settings in static fields. sendMail builds a
 * message from the sender fields as they are at that moment and only appends it to the queue.
 * SendPendingEmails then drains the queue using the server, port, SSL flag and credentials, so
 * EmailSetup has to run before both. A later setup changes the account used for messages still
 * queued, but not the sender already written into them.
 */
using System;
using System.Collections.Generic;
using System.Net.Mail;
using System.Net;

namespace PreventiveMaintenance_Plugin
{
    class Email
    {
        /// <summary>
        /// Pending messages, oldest first; SendPendingEmails always takes index 0 and removes it
        /// whether or not the send succeeds.
        /// </summary>
        static List<MailMessage> messggiPendenti = new List<MailMessage>();

        private static string login = "";
        private static string password = "";
        private static string smtpServer = "";
        private static int smtpport=0;
        private static bool ssl = false;


        private static string mittente = "";
        private static string emailMittente = "";


        /// <summary>
        /// Only overwrites the static settings and makes no connection, so wrong values show up as
        /// exceptions in SendPendingEmails.
        /// </summary>
        public static void EmailSetup(string _mittente,string _emailMittente, string _login,string _password,string _smtpServer,int _port=587,bool _ssl=true)
        {
            login = _login;
            password = _password;
            smtpServer = _smtpServer;
            smtpport = _port;
            ssl = _ssl;
            mittente = _mittente;
            emailMittente = _emailMittente;
        }

        public static bool SendPendingEmails()
        {
            // Sends in queue order with a new client per message, disposed after its send. A message
            // that fails is printed and leaves the queue, and the result says that not all were sent.
            bool sent = true;
            while (messggiPendenti.Count > 0)
            {

                SmtpClient client = new SmtpClient(smtpServer, smtpport);

                // The two branches differ only in EnableSsl; both send over the network with the
                // stored login and password.
                if (ssl)
                {
                    client.EnableSsl = true;
                    client.UseDefaultCredentials = false;

                    client.DeliveryMethod = SmtpDeliveryMethod.Network;
                    client.Credentials = new NetworkCredential(login, password);
                }
                else
                {
                    client.EnableSsl = false;
                    client.UseDefaultCredentials = false;

                    client.DeliveryMethod = SmtpDeliveryMethod.Network;
                    client.Credentials = new NetworkCredential(login, password);
                }

                try
                {
                    client.Send(messggiPendenti[0]);
                    Console.WriteLine(DateTime.Now + " Email spedita a: " + messggiPendenti[0].To.ToString() + " - " + messggiPendenti[0].Subject);

                    messggiPendenti.RemoveAt(0);
                }
                catch (Exception t)
                {
                    Console.WriteLine(t.ToString());
                    messggiPendenti.RemoveAt(0);
                    sent = false;
                }
                finally
                {
                    client.Dispose();
                }
            }
            return sent;
        }

        public static bool sendMail(string emailDestinatario, string oggetto, string messaggio)
        {
            MailMessage msg = new MailMessage();

            // The recipient's address is also used as its display name.
            msg.To.Add(new MailAddress(emailDestinatario, emailDestinatario));
            msg.Subject = oggetto;
            msg.From = new MailAddress(emailMittente, mittente);
            msg.IsBodyHtml = true;
            msg.Body = messaggio;


            messggiPendenti.Add(msg);

            return true;


        }
    }
}
