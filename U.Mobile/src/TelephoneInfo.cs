/*
 * Holds one phone number of a contact. The contact export uses TelephoneType unless it is -1, then
 * IosType, then a default of "1".
 */
using Thought.vCards;
using System.Windows.Forms;

namespace U.Mobile
{
    /// <summary>
    /// 通话记录
    /// </summary>
    public class TelephoneInfo
    {
        private string telephone;

        public string Telephone
        {
            get { return telephone; }
            set { telephone = value; }
        }

        private string iostype;


        public string IosType
        {
            get { return iostype; }
            set { iostype = value; }

        }



        private int telephoneType;
        public int TelephoneType
        {
            get { return telephoneType; }
            set { telephoneType = value; }
        }


    }
}
