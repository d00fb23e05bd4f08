/*
 * Sends one plain-text email over SMTP and returns whether it went out, with any exception text in
 * the out parameter. The send is tried at most twice, the second time with SSL forced, and it
 * stops at the first success.
 */
using System;
using System.Net;
using System.Net.Mail;

namespace ElroVia
{
    class ElroVia
    {
        public static bool SendMail(string sHost, int iPort, string sPassword, string sTo, string sFrom, string sSubject, string sBody, out string sFailureReason)
        {
            bool bSuccess = false;
            SmtpClient smtpClient = null;
            MailMessage mailMessage = null;
            string [] sArray = null;
            int iCount = 0;
            int iIndex = 0;

            try
            {
                sFailureReason = null;

                if (sTo != null)
                {
                    sArray = sTo.Split(';');
                }
 
                mailMessage = new MailMessage();
                iCount = sArray.Length;
                for(iIndex = 0; iIndex < iCount; iIndex++)
                {
                    mailMessage.To.Add(sArray[iIndex].Trim());
                }

                mailMessage.From = new MailAddress(sFrom);
                mailMessage.Subject = sSubject;
                mailMessage.Body = sBody;


                // A zero or negative port falls back to 25.
                if (iPort <= 0)
                {
                    iPort = 25;
                }

                if (sHost != null)
                {
                    sHost = sHost.Trim();
                }

                //try without SSL first then with SSL
                for (iIndex = 1; iIndex <= 2; iIndex++)
                {
                    try
                    {
                        smtpClient = new SmtpClient(sHost, iPort);

                        // The second attempt always uses SSL; a host starting with smtp.gmail.com
                        // uses SSL on both attempts, so its retry repeats the first setup.
                        if (iIndex == 2 || sHost.StartsWith("smtp.gmail.com", StringComparison.InvariantCultureIgnoreCase))
                        {
                            smtpClient.UseDefaultCredentials = false;
                            smtpClient.EnableSsl = true;
                        }

                        // The sender address doubles as the login name; a null password sends
                        // without credentials.
                        if (sPassword != null)
                        {
                            smtpClient.Credentials = new NetworkCredential(sFrom, sPassword);
                        }

                        smtpClient.Send(mailMessage);

                        bSuccess = true;
                        break;
                    }
                    catch (Exception ex)
                    {
                        // Concatenating onto null starts from an empty string, so two failed
                        // attempts leave two lines of exception text.
                        sFailureReason += ex.ToString() + Environment.NewLine;
                    }
                    finally
                    {
                        if (smtpClient != null)
                            smtpClient.Dispose();
                    }
                }

                // The same message is reused by both attempts and disposed only after the loop.
                mailMessage.Dispose();

            }
            catch (Exception ex)
            {
                // An error while building the message replaces the reason text instead of
                // appending to it.
                sFailureReason = ex.ToString();
            }

            return bSuccess;
        }

        
    }
}
