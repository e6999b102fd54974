/*
 * Sends one email through an SMTP server over SSL using stored login settings: each SendMail call
 * builds a fresh message and client, puts the sender name above the text, attaches the file if it
 * exists, and returns false if sending throws.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Mail;

namespace MailWrapper
{
	public class MailWrapper
	{
		public MailWrapper(string sender, string user, string password, string smtp, int port)
		{
			this.sender = sender;
			this.user = user;
			this.password = password;
			this.smtp = smtp;
			this.smtpPort = port;
		}
		
		public bool SendMail(
			string receiver, 
			string subject, 
			string text, 
			string name, 
			string from, 
			string attachment)
		{
			MailMessage m = new MailMessage();
			SmtpClient sc = new SmtpClient();

            m.From = new MailAddress(this.sender);
            m.To.Add(receiver);
            m.Subject = subject;
			
            // If name is null or empty, the first body line reads "From: Unknown".
            m.Body = "From: " +
                (!String.IsNullOrEmpty(name) ? name : "Unknown") + "\n" +
                text;
            

            var basicCredential = new NetworkCredential(this.user, this.password);
			sc.Host = smtp;
			sc.Port = smtpPort;
			sc.UseDefaultCredentials = false;
			sc.Credentials = basicCredential;
			sc.EnableSsl = true;

			// A missing or empty attachment path is skipped, and the mail is still sent.
			if (!String.IsNullOrEmpty(attachment) && File.Exists(attachment))
		    {
		        Attachment a = new Attachment(attachment);
                m.Attachments.Add(a);
		    }
		    
            
			// Whether Send succeeds or throws, the finally block disposes the attachments, message
			// and client.
			try
			{
				sc.Send(m);
			}
			catch(Exception)
			{
				return false;
			}
			finally
			{
				// Mono's MailMessage.Dispose leaves the attachment's file open
				m.Attachments.Dispose();
				m.Dispose();
				sc.Dispose();
			}
			
			return true;
		}
		
		private string receiver { get; set;}
		private string sender { get; set;}
		private string password { get; set;}
		private string smtp { get; set;}
		private string user { get; set;}
		private int smtpPort { get; set;}
	}
}
