/*
 * Reads the icon payload from a mobile response: ResponseData copies the text of
 * root/command_content from the parsed document into Icon.
 */
namespace U.Mobile {
    public class ReponseIcon : ReponseMobile {
        public string Icon;

        public ReponseIcon(string str)
            : base(str) {

        }

        public override void ResponseData() {
            System.Xml.XmlNode cmdNode = doc.SelectSingleNode("root/command_content");
            this.Icon = cmdNode.InnerText.ToString();
        }

      
    }
}
