/*
 * Holds the sender, recipient, subject and body that Smtp.Send turns into one message; every
 * property is a plain get and set with no checks.
 */
namespace MesSqlClr
{
    public class SmtpMailMessage
    {
        private string _from;
        /// <summary>
        /// Send puts the whole string into a single RCPT TO command and into the To header.
        /// </summary>
        private string _to;
        private string _subject;
        private string _body;

        public string From
        {
            get { return _from; }
            set { _from = value; }
        }

        public string To
        {
            get { return _to; }
            set { _to = value; }
        }

        public string Subject
        {
            get { return _subject; }
            set { _subject = value; }
        }

        /// <summary>
        /// Must not be null, because Send calls Replace on it.
        /// </summary>
        public string Body
        {
            get { return _body; }
            set { _body = value; }
        }
    }
}
