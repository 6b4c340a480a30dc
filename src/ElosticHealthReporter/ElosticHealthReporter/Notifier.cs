/*
 * Sends the HTML health report by SMTP and appends timestamped lines to a shared log file.
 * SendEmail reads every mail setting from the application config on each call and builds a UTF-8
 * HTML message. When the health flag is false, the subject gets a warning prefix. A send failure
 * is logged and returned as false rather than thrown. LogFile is the single logging path for both
 * SendEmail and the main program.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Mail;
using System.Text;
using System.Configuration;
using System.Security;

namespace ElaticHealthReporter
{
    public static class Notifier
    {
        /// <summary>
        /// Returns true only when SmtpClient.Send completes. Exceptions thrown during sending are
        /// logged and turned into false.
        /// </summary>
        public static bool SendEmail(StringBuilder SB,bool HealthStatus,string MailSubj)
        {
            LogFile("Entering SendEmail method ..... ", "INFO");
            var server   = ConfigurationManager.AppSettings["SMTPServer"];
            // A missing SMTPPort setting becomes 0 through Convert.ToInt32(null). A non-numeric
            // value throws here, outside the try block, so the exception reaches the caller
            // instead of producing false.
            var port     = Convert.ToInt32(ConfigurationManager.AppSettings["SMTPPort"]);
            var username = ConfigurationManager.AppSettings["SMTPUser"];
            var password = ConfigurationManager.AppSettings["SMTPPassword"];
            var toMail   = ConfigurationManager.AppSettings["ToMail"];
            var fromMail = ConfigurationManager.AppSettings["FromMail"];

            LogFile(string.Format("Creating SMTP Client with SMTP Server : {0} and Port: {1}", server, port), "INFO");
            SmtpClient SmptClient = new SmtpClient(server, port);

            SmptClient.UseDefaultCredentials = false;
            SmptClient.Credentials = new NetworkCredential(username, password);
            SmptClient.EnableSsl = true;

            LogFile("Successfuly Created SMTP Client", "INFO");

            string subj = MailSubj + " Cluster Health Report";
            // Example: MailSubj "es01(Master)" with HealthStatus false gives "***Health Warning***
            // - es01(Master) Cluster Health Report".
            if (HealthStatus == false)
            {
                subj = "***Health Warning*** - " + subj;
            }

            MailMessage message = new MailMessage();
            // MailAddress throws on a null, empty or malformed FromMail. This also happens before
            // the try block, so that error propagates to the caller.
            MailAddress fromAddress = new MailAddress(fromMail);

            message.To.Add(toMail);
            message.From = fromAddress;
            message.Subject = subj;

            message.SubjectEncoding = System.Text.Encoding.UTF8;
            // The body is the HTML markup the caller built. IsBodyHtml below makes mail clients
            // render it instead of showing tags.
            message.Body = SB.ToString();
            message.BodyEncoding = System.Text.Encoding.UTF8;

            message.IsBodyHtml = true;

            try
            {
                LogFile("Start sending email to " + toMail, "INFO");
                SmptClient.Send(message);
                LogFile("Successfuly sent email to " + toMail, "INFO");
                return true;
            }
            catch (SmtpException SmptEx)
            {
                // The console gets the inner exception's message when there is one, the log gets
                // message, inner exception, stack trace and target site, and the caller only sees
                // false.
                Console.WriteLine((SmptEx.InnerException ?? SmptEx).Message);
                LogFile(string.Format("SmtpException Exception: {0} *** Inner Exception: {1} *** StackTrace: {2} *** TargetSite: {3}", SmptEx.Message, SmptEx.InnerException, SmptEx.StackTrace, SmptEx.TargetSite), "ERROR");
                return false;
            }

            catch (Exception Ex)
            {
                Console.WriteLine((Ex.InnerException ?? Ex).Message);
                LogFile(string.Format("Send Email Exception: {0} *** Inner Exception: {1} *** StackTrace: {2} *** TargetSite: {3}",
                    Ex.Message, Ex.InnerException, Ex.StackTrace, Ex.TargetSite), "ERROR");
                return false;
            }
        }

        /// <summary>
        /// Opens ElasticHealthReporter.log in append mode on every call, creating it if absent,
        /// relative to the current working directory. Writes one line as "timestamp [type] ***
        /// message". Only "INFO" and "ERROR" produce output; any other type opens and closes the
        /// file without writing. I/O errors are rethrown to the caller.
        /// </summary>
        public static void LogFile(string Message,string MessageType)
        {
            String LogFileName = "ElasticHealthReporter.log";

            try
            {
                using (StreamWriter LogOutputFile = new StreamWriter(LogFileName, true))
                {
                    switch (MessageType)
                    {
                        case "INFO":
                            LogOutputFile.WriteLine(string.Format("{0} [{1}] *** {2}", DateTime.Now, MessageType, Message));
                            break;
                        case "ERROR":
                            LogOutputFile.WriteLine(string.Format("{0} [{1}] *** {2}", DateTime.Now, MessageType, Message));
                            break;
                    }
                }
            }
            catch(Exception Ex)
            {
                throw Ex;
            }
        }
    }
}
