/*
 * Covers the limit-control procedure, the insert/update trigger on C_CommonInfo and the Smtp
 * client, with SmtpPeer acting as the mail server. Control runs the procedure for a tag and value
 * and returns its Status and DeviceListID. Base64 encodes ASCII text the way SMTP AUTH lines carry
 * credentials. The mail test inserts the password in plain text and expects that same password in
 * the AUTH exchange.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Xunit;

namespace MesSql.Tests
{
	public class LimitControlTests
	{
		static (int, int) Control(string tag, double value)
		{
			Dictionary<string, object> output = Db.Exec("ProcLimitControl", tag, value);
			return ((int)output["Status"], (int)output["DeviceListID"]);
		}

		static string Base64(string text)
		{
			return Convert.ToBase64String(Encoding.ASCII.GetBytes(text));
		}

		[Fact]
		public void CountsOutOfLimitValuesUntilRecovery()
		{
			// The three out-of-range values 95, 5 and 95 bring CountNow to 3, and status 1 first
			// appears on the second of them. The in-range 50 gives status 2 and resets the count.
			// 90, at the upper limit, leaves the count at 0.
			Db.Sql("INSERT T_LimitControl VALUES ('TEMP', 10, 50, 90, 2, 'Temperature', 0, NULL, 1, 5, NULL)");
			Assert.Equal((0, 5), Control("TEMP", 95));
			Assert.Equal((1, 5), Control("TEMP", 5));
			Assert.Equal((0, 5), Control("TEMP", 95));
			Assert.Equal(3, Db.Scalar("SELECT CountNow FROM T_LimitControl WHERE TagName = 'TEMP'"));
			Assert.Equal((2, 5), Control("TEMP", 50));
			Assert.Equal((0, 5), Control("TEMP", 90));
			Assert.Equal(0, Db.Scalar("SELECT CountNow FROM T_LimitControl WHERE TagName = 'TEMP'"));
			Assert.Equal((-1, 0), Control("NOSUCHTAG", 1));
		}

		[Fact]
		public void TriggerEncryptsThePasswordOfEveryInsertedAndUpdatedRow()
		{
			// Both rows are inserted in one statement, so the trigger has to process every
			// inserted row, not only the first.
			Db.Sql("DELETE FROM C_CommonInfo; INSERT C_CommonInfo (SMTPServer, SMTPPort, SMTPAuth, SMTPUserName, InputSMTPPassWord, MailFrom) " +
				"VALUES ('localhost', 25, 1, 'mes', 'first', 'mes@example.com'), ('localhost', 25, 1, 'mes', 'first', 'mes@example.com')");
			List<object[]> rows = Db.Sql("SELECT InputSMTPPassWord, CodedSMTPPassWord FROM C_CommonInfo");
			Assert.Equal(2, rows.Count);
			// After the trigger runs, the plain password column is NULL in each row and bytes are
			// stored in CodedSMTPPassWord.
			Assert.All(rows, row => Assert.Equal(DBNull.Value, row[0]));
			byte[] first = Assert.IsType<byte[]>(rows[1][1]);

			Db.Sql("UPDATE C_CommonInfo SET InputSMTPPassWord = 'second'");
			rows = Db.Sql("SELECT InputSMTPPassWord, CodedSMTPPassWord FROM C_CommonInfo");
			Assert.All(rows, row => Assert.Equal(DBNull.Value, row[0]));
			// The update is handled the same way: the plain column is cleared again and the stored
			// bytes change.
			Assert.NotEqual(first, Assert.IsType<byte[]>(rows[1][1]));

			// SQL Server はどの行も変えない文でもトリガーを起動する
			Db.Sql("UPDATE C_CommonInfo SET SMTPPort = 587 WHERE ID = -1");
			// The trigger is called directly after a statement that matched no row; the test
			// passes only if it handles an empty set without throwing.
			Triggers.C_CommonInfo_insert_update();
		}

		[Fact]
		public void MailsEveryAddressOfTheListWithTheInsertedPassword()
		{
			// Two connections are accepted: one SMTP session, each with its own AUTH PLAIN login,
			// for each address in list 7.
			using (SmtpPeer peer = new SmtpPeer(2))
			{
				Db.Sql("DELETE FROM C_CommonInfo; INSERT C_CommonInfo (SMTPServer, SMTPPort, SMTPAuth, SMTPUserName, InputSMTPPassWord, MailFrom) " +
					"VALUES ('127.0.0.1', " + peer.Port + ", 1, 'mes', 'p@ssw0rd', 'mes@example.com')");
				Db.Sql("INSERT T_EMailList VALUES (7, 'a@example.com'); INSERT T_EMailList VALUES (7, 'b@example.com');" +
					"INSERT T_LimitControl VALUES ('PRESS', 0, 5, 10, 1, '圧力異常', 1, 7, 0, NULL, 0);" +
					"INSERT T_LimitControl VALUES ('NOLIST', 0, 5, 10, 1, '圧力異常', 1, 8, 0, NULL, 0)");

				// PRESS at 12 is outside its limits and mails list 7. NOLIST points at list 8,
				// which has no address here, so it gets status -2.
				Assert.Equal((1, 0), Control("PRESS", 12));
				Assert.Equal((-2, 0), Control("NOLIST", 12));

				Assert.Equal(2, peer.Lines.Count(l => l == "AUTH PLAIN"));
				// An AUTH PLAIN credential is the authorization ID, user name and password
				// separated by NUL bytes.
				Assert.Equal(2, peer.Lines.Count(l => l == Base64("mes\0mes\0p@ssw0rd")));
				Assert.Equal(new[] { "RCPT TO:a@example.com", "RCPT TO:b@example.com" }, peer.Lines.Where(l => l.StartsWith("RCPT TO:")));
				Assert.Equal(2, peer.Mails.Count);
				foreach (string mail in peer.Mails)
				{
					// The subject is an RFC 2047 encoded word. Substring skips the 25-character
					// prefix up to "?B?", and the last two characters, "?=", are cut before
					// decoding the ISO-2022-JP text (code page 50220).
					string subject = mail.Split('\n').Single(l => l.StartsWith("Subject: =?ISO-2022-JP?B?")).Substring(25);
					Assert.Equal("圧力異常", Encoding.GetEncoding(50220).GetString(Convert.FromBase64String(subject.Substring(0, subject.Length - 2))));
					// The blank line ends the headers, and the body is the tag and its value.
					Assert.EndsWith("\n\nPRESS = 12\n", mail);
				}
			}
		}

		[Fact]
		public void SmtpLogsInOrSkipsAnAuthenticationThatTheServerLacks()
		{
			MesSqlClr.SmtpMailMessage message = new MesSqlClr.SmtpMailMessage { From = "mes@example.com", To = "a@example.com", Subject = "s", Body = "b" };
			using (SmtpPeer peer = new SmtpPeer(1))
			{
				new MesSqlClr.Smtp { SmtpServer = "127.0.0.1", SmtpPort = peer.Port, AuthMethod = MesSqlClr.Smtp.SmtpAuthMethod.Login, AuthUserName = "mes", AuthPassword = "secret" }.Send(message);
				// AUTH LOGIN sends the user name and the password as two separate Base64 lines
				// after the command.
				int auth = peer.Lines.IndexOf("AUTH LOGIN");
				Assert.Equal(new[] { Base64("mes"), Base64("secret") }, peer.Lines.Skip(auth + 1).Take(2));
				Assert.Single(peer.Mails);
			}
			using (SmtpPeer peer = new SmtpPeer(1, authReply: "502 5.5.1 Command not implemented"))
			{
				new MesSqlClr.Smtp { SmtpServer = "127.0.0.1", SmtpPort = peer.Port, AuthMethod = MesSqlClr.Smtp.SmtpAuthMethod.Plain, AuthUserName = "mes", AuthPassword = "secret" }.Send(message);
				// When the server answers AUTH with 502, the next command is MAIL FROM, and the
				// mail is still delivered.
				Assert.Equal("MAIL FROM:mes@example.com", peer.Lines[peer.Lines.IndexOf("AUTH PLAIN") + 1]);
				Assert.Single(peer.Mails);
			}
		}

		[Fact]
		public void SmtpThrowsOnARefusedGreetingOrMessage()
		{
			using (SmtpPeer peer = new SmtpPeer(1, greeting: "554 No SMTP service here"))
			{
				MesSqlClr.Smtp smtp = new MesSqlClr.Smtp { SmtpServer = "127.0.0.1", SmtpPort = peer.Port };
				// A greeting other than 220 and a refused DATA reply both surface as
				// ApplicationException.
				Assert.Throws<ApplicationException>(() => smtp.Send(new MesSqlClr.SmtpMailMessage()));
			}
			using (SmtpPeer peer = new SmtpPeer(1, dataReply: "554 5.7.1 Message rejected"))
			{
				MesSqlClr.Smtp smtp = new MesSqlClr.Smtp { SmtpServer = "127.0.0.1", SmtpPort = peer.Port };
				Assert.Throws<ApplicationException>(() => smtp.Send(new MesSqlClr.SmtpMailMessage { From = "mes@example.com", To = "a@example.com", Subject = "s", Body = "b" }));
			}
		}
	}
}
