/*
 * Parses a response string into an XmlDocument and passes it to a subclass through the abstract
 * ResponseData.
 */
using System.Xml;

namespace U.Mobile
{
    public abstract class ReponseMobile
    {
        public XmlDocument doc = null;
        private bool check;
        public abstract void ResponseData();
        /// <summary>
        /// Null or empty input leaves doc null and Check false and skips ResponseData; malformed
        /// XML makes LoadXml throw.
        /// </summary>
        public ReponseMobile(string str)
        {
            if (!string.IsNullOrEmpty(str))
            {
                doc = new XmlDocument();
                doc.LoadXml(str);
                this.Check = true;
                ResponseData();
            }
            else
            {
                this.Check = false;
            }
        }

        public bool Check
        {
            get { return check; }
            set { check = value; }
        }

    }
}
