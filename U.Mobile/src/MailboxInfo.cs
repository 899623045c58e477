/*
 * Holds one email address of a contact with a numeric type and an iOS type label; the contact
 * export uses IosType only when MailType is -1.
 */
using Thought.vCards;
using System.Windows.Forms;

namespace U.Mobile
{
    /// <summary>
    /// 邮箱
    /// </summary>
    public class MailboxInfo
    {
        private string mail;

        public string Mail
        {
            get { return mail; }
            set { mail = value; }
        }

        private int mailType;

        public int MailType
        {
            get { return mailType; }
            set { mailType = value; }
        }



        private string iosType;

        public string IosType
        {
            get { return iosType; }
            set { iosType = value; }
        }
    }
}
