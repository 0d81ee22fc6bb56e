/*
 * Runs a scripted SMTP server on a background task that accepts a fixed number of connections one
 * after another, serving each to the end before taking the next. The constructor's reply strings
 * let a test refuse the greeting, the AUTH command or the DATA step. Lines collects every command
 * and credential line clients send, and Mails the text of each message, for the test to inspect.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace MesSql.Tests
{
	// An SMTP server that a test plays on 127.0.0.1, on a free port: it answers as RFC 5321 says
	// and keeps every line and every mail that it receives.
	sealed class SmtpPeer : IDisposable
	{
		/// <summary>
		/// Port 0 lets the system choose a free port, which Port reports once the listener has
		/// started.
		/// </summary>
		private readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
		public readonly List<string> Lines = new List<string>();
		public readonly List<string> Mails = new List<string>();

		static SmtpPeer()
		{
			// SQL Server の .NET Framework と同じく ISO-2022-JP を使えるようにする
			Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
		}

		public SmtpPeer(int connections, string greeting = "220 localhost ESMTP", string authReply = "334 ", string dataReply = "250 OK queued")
		{
			listener.Start();
			Task.Run(() =>
			{
				// The loop stops after the given count, so a test must ask for as many connections
				// as the sessions it expects; later clients are never served.
				for (int i = 0; i < connections; i++)
					Serve(listener.AcceptTcpClient(), greeting, authReply, dataReply);
			});
		}

		public int Port
		{
			get { return ((IPEndPoint)listener.LocalEndpoint).Port; }
		}

		private void Serve(TcpClient client, string greeting, string authReply, string dataReply)
		{
			using (client)
			{
				StreamReader reader = new StreamReader(client.GetStream(), Encoding.Latin1);
				StreamWriter writer = new StreamWriter(client.GetStream(), Encoding.Latin1) { AutoFlush = true, NewLine = "\r\n" };
				writer.WriteLine(greeting);
				int authLines = 0;
				string line;
				// With a greeting that is not 220 the loop never runs: the client gets only the
				// refusal and the connection closes.
				while (greeting.StartsWith("220") && (line = reader.ReadLine()) != null)
				{
					Lines.Add(line);
					// authLines counts the credential lines still due. After a 334, PLAIN needs
					// one line and LOGIN two; each line but the last gets another 334, and the
					// last gets 235.
					if (authLines > 0)
						writer.WriteLine(--authLines > 0 ? "334 UGFzc3dvcmQ6" : "235 2.7.0 Authentication successful");
					else if (line.StartsWith("EHLO "))
						writer.WriteLine("250 localhost");
					else if (line.StartsWith("AUTH "))
					{
						writer.WriteLine(authReply);
						// A reply other than 334, such as 502, sets zero so that the next line is
						// handled as a command.
						authLines = !authReply.StartsWith("334") ? 0 : line == "AUTH PLAIN" ? 1 : 2;
					}
					else if (line.StartsWith("MAIL FROM:") || line.StartsWith("RCPT TO:"))
						writer.WriteLine("250 OK");
					else if (line == "DATA")
					{
						writer.WriteLine("354 End data with <CR><LF>.<CR><LF>");
						StringBuilder mail = new StringBuilder();
						// The lines up to the lone dot form the message, joined with \n; that
						// final dot is not stored.
						while ((line = reader.ReadLine()) != ".")
							mail.Append(line).Append('\n');
						Mails.Add(mail.ToString());
						writer.WriteLine(dataReply);
					}
					else if (line == "QUIT")
					{
						writer.WriteLine("221 Bye");
						return;
					}
					else
						writer.WriteLine("501 Syntax error");
				}
			}
		}

		public void Dispose()
		{
			listener.Stop();
		}
	}
}
