/*
 * Sends one plain-text mail by speaking SMTP directly over a TcpClient. Send drives the dialogue
 * in a fixed order: greeting, EHLO, optional authentication, MAIL FROM, RCPT TO, DATA, message,
 * QUIT. Whenever a reply code differs from the one expected, it throws an ApplicationException
 * carrying the server's reply. SendData and ReceiveData share the _stream that Send sets, and
 * ReceiveData leaves each reply in _recMsg for the caller to check, so the helpers work only while
 * Send holds the connection. All text is encoded and decoded with code page 50220.
 */
using System;
using System.Data;
using System.Text;
using System.Net.Mail;
using System.Net.Sockets;
using System.IO;

namespace MesSqlClr
{
    public class Smtp
    {
        private string _smtpServer;
        /// <summary>
        /// Used unless the caller sets SmtpPort.
        /// </summary>
        private int _smtpPort = 25;
        private string _authUserName;
        private string _authPassword;
        private SmtpAuthMethod _authMethod;

        /// <summary>
        /// Replaced by each Send call; this and _recMsg are shared by Send, Authenticate and the
        /// two helpers.
        /// </summary>
        private NetworkStream _stream;
        /// <summary>
        /// Last complete reply read by ReceiveData; every check compares its leading digits with
        /// the expected reply code.
        /// </summary>
        private string _recMsg;

        public string SmtpServer
        {
            get { return _smtpServer; }
            set { _smtpServer = value; }
        }

        public int SmtpPort
        {
            get { return _smtpPort; }
            set { _smtpPort = value; }
        }

        public string AuthUserName
        {
            get { return _authUserName; }
            set { _authUserName = value; }
        }

        public string AuthPassword
        {
            get { return _authPassword; }
            set { _authPassword = value; }
        }

        public SmtpAuthMethod AuthMethod
        {
            get { return _authMethod; }
            set { _authMethod = value; }
        }

        public void Send(SmtpMailMessage mail)
        {
            TcpClient client = new TcpClient();
            // The stream taken here is released by client.Close in the finally block, whether Send
            // succeeds or throws on a reply.
            client.Connect(this.SmtpServer, this.SmtpPort);
            _stream = client.GetStream();
            try
            {
                //SMTPサーバーからの応答受信
                this.ReceiveData();
                if (!_recMsg.StartsWith("220"))
                {
                    throw new ApplicationException("接続に失敗しました。");
                }

                this.SendData("EHLO " + System.Net.Dns.GetHostName() + "\r\n");
                this.ReceiveData();
                if (!_recMsg.StartsWith("250"))
                {
                    throw new ApplicationException(_recMsg);
                }

                //認証ありの場合
                if (AuthMethod != SmtpAuthMethod.None)
                {
                    this.Authenticate();
                }

                //送信元アドレスの通知
                this.SendData("MAIL FROM:" + StripLineBreaks(mail.From) + "\r\n");
                //サーバーからの応答受信
                this.ReceiveData();
                if (!_recMsg.StartsWith("250"))
                {
                    throw new ApplicationException(_recMsg);
                }

                //送信先アドレスの通知
                SendData("RCPT TO:" + StripLineBreaks(mail.To) + "\r\n");
                ReceiveData();
                if (!_recMsg.StartsWith("250"))
                {
                    throw new ApplicationException(_recMsg);
                }
                //送信開始の通知、送信内容(DATA)の通知
                this.SendData("DATA\r\n");
                //サーバーからの応答受信
                this.ReceiveData();
                if (!_recMsg.StartsWith("354"))
                {
                    throw new ApplicationException(_recMsg);
                }
                //送信内容の組み立て
                string data = "";
                data += "From: " + StripLineBreaks(mail.From) + "\r\n";
                data += "To: " + StripLineBreaks(mail.To) + "\r\n";
                //ISO-2022-JPで送信するときは、base64にする
                data += "Subject: =?ISO-2022-JP?B?" + GetBase64String(mail.Subject) + "?=\r\n";
                data += "MIME-Version: 1.0\r\n";
                data += "Content-Transfer-Encoding: 7bit\r\n";
                data += "Content-Type: text/plain; charset=ISO-2022-JP\r\n";
                // The blank line separates headers from body; a line holding only a dot is doubled
                // so the server does not end the data early, e.g. "a\r\n.\r\nb" becomes
                // "a\r\n..\r\nb".
                data += "\r\n" + mail.Body.Replace("\r\n.\r\n", "\r\n..\r\n") + "\r\n";
                //送信内容の送信実施
                data += ".\r\n";
                this.SendData(data);

                //サーバーからの応答受信
                this.ReceiveData();
                if (!_recMsg.StartsWith("250"))
                {
                    throw new ApplicationException(_recMsg);
                }

                //終了の通知
                this.SendData("QUIT\r\n");
                //サーバーからの応答受信
                this.ReceiveData();
            }
            finally
            {
                // Closing the client also closes the connection behind _stream.
                client.Close();
            }
        }
        /// <summary>
        /// データを受信
        /// </summary>
        private void ReceiveData()
        {
            //文字コードを取得
            Encoding enc = Encoding.GetEncoding(50220);

            // Reads in 1024-byte chunks until the buffered text ends with CRLF and its last line
            // is not a continuation line. For example, "250-host\r\n" keeps reading, while
            // "250-host\r\n250 OK\r\n" stops.
            byte[] resBytes = new byte[1024];

            //受信したデータのサイズ
            int resSize;

            //受信したデータを蓄積する変数
            string resMsg = "";
            MemoryStream ms = new MemoryStream();
            do
            {
                //データの一部を受信する
                resSize = _stream.Read(resBytes, 0, resBytes.Length);
                // A zero-byte read means the server closed the connection; whatever was buffered,
                // possibly nothing, becomes the reply, and the caller's code check then fails.
                if (resSize == 0)
                {
                    resMsg = enc.GetString(ms.ToArray());
                    break;
                }
                //受信したデータを蓄積する
                ms.Write(resBytes, 0, resSize);
                //データの最後が\r\nでないか、継続行の時は、
                // 受信を続ける
            } while ((resMsg = enc.GetString(ms.ToArray())).EndsWith("\r\n") == false ||
                System.Text.RegularExpressions.Regex.IsMatch(resMsg, @"(?:^|\n)\d+-[^\r\n]*\r\n$"));
            ms.Close();

            _recMsg = resMsg;
        }

        /// <summary>
        /// データを送信
        /// </summary>
        /// <param name="str">送信データ</param>
        private void SendData(string str)
        {
            // Callers append CRLF themselves; this only encodes and writes.
            byte[] sendBytes = System.Text.Encoding.GetEncoding(50220).GetBytes(str);
            _stream.Write(sendBytes, 0, sendBytes.Length);
        }

        /// <summary>
        /// データをBase64に変換
        /// </summary>
        /// <param name="str">文字列</param>
        /// <returns>結果</returns>
        private string GetBase64String(string str)
        {
            Encoding enc = Encoding.GetEncoding(50220);
            // Used for the subject, the PLAIN credential string and each LOGIN field.
            return Convert.ToBase64String(enc.GetBytes(str));
        }

        /// <summary>
        /// 改行文字を取り除く
        /// </summary>
        /// <param name="str">文字列</param>
        /// <returns>結果</returns>
        private static string StripLineBreaks(string str)
        {
            // Null passes through unchanged, so a null address leaves nothing after "MAIL FROM:"
            // or "RCPT TO:".
            if (str == null)
            {
                return null;
            }
            return str.Replace("\r", "").Replace("\n", "");
        }

        /// <summary>
        /// 認証を行う
        /// </summary>
        private void Authenticate()
        {
            //Plain認証を選んでた場合
            if (AuthMethod == SmtpAuthMethod.Plain)
            {
                //Plain認証開始の通知
                SendData("AUTH PLAIN\r\n");
                //サーバーからの応答受信
                ReceiveData();
                // 334 is the server's prompt for credentials; a 502 returns, and Send goes on to
                // MAIL FROM unauthenticated, while any other reply throws.
                if (!_recMsg.StartsWith("334"))
                {
                    //502が返ってきた場合
                    if (_recMsg.StartsWith("502"))
                    {
                        //認証を無視してとりあえず送ってみる
                        return;
                    }

                    //502以外だったら、サーバー側でエラーがでたということだから、
                    //それを例外として返す処理
                    throw new ApplicationException(_recMsg);
                }
                //Plain認証の処理 UserName+null文字+UserName+null文字+PWをbase64
                string w = AuthUserName + "\0" + AuthUserName + "\0" + AuthPassword;
                //base64に変換して送信
                SendData(this.GetBase64String(w) + "\r\n");
                //サーバーからの応答受信
                ReceiveData();
                // 235 means authentication succeeded; any other reply, such as a rejected
                // credential, throws.
                if (!_recMsg.StartsWith("235"))
                {
                    throw new ApplicationException(_recMsg);
                }
            }
            // Login認証を選んでた場合
            else if (AuthMethod == SmtpAuthMethod.Login)
            {
                //Login認証開始の通知
                this.SendData("AUTH LOGIN\r\n");
                //サーバーからの応答受信
                this.ReceiveData();
                // LOGIN takes three round trips: AUTH LOGIN, then the user name and the password,
                // each sent in Base64 after a 334 prompt.
                if (!_recMsg.StartsWith("334"))
                {
                    if (_recMsg.StartsWith("502"))
                    {
                        //認証を無視してとりあえず送ってみる
                        return;
                    }
                    throw new ApplicationException(_recMsg);
                }
                //UserNameをbase64
                this.SendData(GetBase64String(AuthUserName) + "\r\n");
                //サーバーからの応答受信
                this.ReceiveData();
                // This second 334 is the prompt for the password.
                if (!_recMsg.StartsWith("334"))
                {
                    throw new ApplicationException(_recMsg);
                }
                //パスワードをbase64
                this.SendData(GetBase64String(AuthPassword) + "\r\n");
                //サーバーからの応答受信
                this.ReceiveData();
                if (!_recMsg.StartsWith("235"))
                {
                    throw new ApplicationException(_recMsg);
                }
            }
        }

        /// <summary>
        /// None skips authentication; Plain and Login select the AUTH mechanism used in
        /// Authenticate. Outside code names it Smtp.SmtpAuthMethod.
        /// </summary>
        public enum SmtpAuthMethod
        {
            None,
            Plain,
            Login,
        }
    }
}
