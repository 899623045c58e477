/*
 * Loads a phone's contacts and contact groups over the mobile connection and turns the XML replies
 * into ContactInfo and GroupInfo objects, caching them in the base fields list and groupList. The
 * List getter queries only when mobile.ChecktheUSB() is true and no list is cached. For each
 * Contact element it walks the child elements by name, fetches a photo with a second device
 * command, and resolves group names through GroupList, which sends its own query the first time it
 * is read. A failure while loading contacts clears the contact cache and rethrows. CreateContact
 * parses a star-separated text record instead, adding any missing group to GroupList and asking
 * the connection for a photo file named after the contact.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Xml;
using U.MobileTool;

namespace U.Mobile
{
    public class AndriodContactSms : ContactSms
    {
        /// <summary>
        /// Only hands the device to the base class; nothing is fetched until List or GroupList is
        /// read.
        /// </summary>
        public AndriodContactSms(Mobile _mobile) : base(_mobile)
        {
        }
        /// <summary>
        /// Lazily built cache of the device's contacts. The setter replaces it; setting null makes
        /// the next get query the phone again, provided the USB check passes.
        /// </summary>
        public override List<ContactInfo> List
        {
            get
            {
                try
                {
                    // When the USB check fails, or a list is already cached, the current field is
                    // returned as it is, which is null if nothing has been loaded yet.
                    if (mobile.ChecktheUSB() && list == null)
                    {
                        // The list is assigned before parsing starts, so a later get during this
                        // load, or after it has succeeded, never triggers a second device query.
                        list = new List<ContactInfo>();
                        // The reply is parsed as XML with entries under root/command_content; only
                        // children named Contact become entries, and other element names are
                        // skipped.
                        var infos = mobile.ConnectionMobile.SendData(CommandCodeEnum.GetContacts);
                        var doc = new XmlDocument();
                        doc.LoadXml(infos);
                        // SelectSingleNode returns null when the path is absent, so the loop below
                        // then throws NullReferenceException, which the catch turns into a cleared
                        // cache and a rethrow.
                        var commandContent = doc.SelectSingleNode("root/command_content");
                        foreach (XmlNode contact in commandContent.ChildNodes)
                        {
                            if (contact.Name == "Contact")
                            {
                                var info = new ContactInfo();
                                // Child elements are handled in document order, so Photo uses
                                // whatever Id earlier elements have set; if Photo comes before
                                // ContactId, the icon request is made with info.Id still 0.
                                foreach (XmlNode data in contact.ChildNodes)
                                {
                                    if (data.Name == "ContactId")
                                    {
                                        // int.Parse throws on empty or non-numeric text, which
                                        // aborts the whole load through the catch below.
                                        info.Id = int.Parse(data.InnerText);
                                    }
                                    else if (data.Name == "Photo")
                                    {
                                        // A request is made only while HeadPoto is still null;
                                        // when a reply has an empty Icon, HeadPoto stays null, so
                                        // a later Photo element for the same contact asks again.
                                        if (info.HeadPoto == null)
                                        {
                                            // One extra round trip per contact that has a Photo
                                            // element, with the contact id passed as the argument.
                                            var result = mobile.ConnectionMobile.SendData(U.MobileTool.CommandCodeEnum.GetConacatIcon, info.Id);
                                            var b64 = new Tool.Base64Decoder();
                                            ReponseIcon reponse = new ReponseIcon(result);
                                            if (string.IsNullOrEmpty(reponse.Icon))
                                            {
                                                info.HeadPoto = null;
                                            }
                                            else
                                            {
                                                // The Icon text is Base64, and its decoded bytes are
                                                // stored on the contact.
                                                var iconByte = b64.GetDecoded(reponse.Icon);
                                                info.HeadPoto = iconByte;
                                            }
                                        }
                                    }
                                    else if (data.Name == "ContactName")
                                    {
                                        info.Name = data.InnerText;
                                        // BetweenName holds the Chinese2Spell result for the name,
                                        // built with an empty separator and with every comma then
                                        // removed.
                                        info.BetweenName = Tool.Chinese2Spell.ConvertWithSplitChar(info.Name, string.Empty).Replace(",", "");
                                    }
                                    else if (data.Name == "GroupId")
                                    {
                                        info.GroupId = int.Parse(data.InnerText);
                                        // Reading GroupList here triggers the group query during
                                        // the first contact load if groups are not cached yet; an
                                        // id with no matching group leaves GroupName unset.
                                        var tempGroup = GroupList.FirstOrDefault(com => com.GroupId == info.GroupId);
                                        if (tempGroup != null)
                                        {
                                            info.GroupName = tempGroup.GroupName;
                                        }
                                    }
                                    else if (data.Name == "phonelist")
                                    {
                                        // Each phonelist element adds exactly one TelephoneInfo.
                                        // The list is created on the first one, so a contact
                                        // without phones keeps Telephone null.
                                        if (info.Telephone == null)
                                        {
                                            info.Telephone = new List<TelephoneInfo>();
                                        }
                                        var phone = new TelephoneInfo();
                                        foreach (XmlNode phoneData in data.ChildNodes)
                                        {
                                            if (phoneData.Name == "phone")
                                            {
                                                phone.Telephone = phoneData.InnerText;
                                            }
                                            else if (phoneData.Name == "phoneType")
                                            {
                                                // phoneType goes through int.Parse and throws on bad
                                                // text, whereas imType and CompanyType below go
                                                // through SafeInt with a default argument.
                                                phone.TelephoneType = int.Parse(phoneData.InnerText);
                                            }
                                        }
                                        info.Telephone.Add(phone);
                                    }
                                    else if (data.Name == "emaillist")
                                    {
                                        // As with phones, one MailboxInfo per emaillist element,
                                        // and MailBox stays null when there are none.
                                        if (info.MailBox == null)
                                        {
                                            info.MailBox = new List<MailboxInfo>();
                                        }
                                        var mail = new MailboxInfo();
                                        foreach (XmlNode mailData in data.ChildNodes)
                                        {
                                            if (mailData.Name == "email")
                                            {
                                                mail.Mail = mailData.InnerText;
                                            }
                                            else if (mailData.Name == "emailType")
                                            {
                                                mail.MailType = int.Parse(mailData.InnerText);
                                            }
                                        }
                                        info.MailBox.Add(mail);
                                    }
                                    else if (data.Name == "imlist")
                                    {
                                        // One IMInfo per imlist element; Im stays null for
                                        // contacts without any.
                                        if (info.Im == null)
                                        {
                                            info.Im = new List<IMInfo>();
                                        }
                                        var im = new IMInfo();
                                        foreach (XmlNode imdata in data.ChildNodes)
                                        {
                                            if (imdata.Name == "im")
                                            {
                                                im.ImData = imdata.InnerText;
                                            }
                                            else if (imdata.Name == "imType")
                                            {
                                                // SafeInt is given 0 as its second argument here,
                                                // while CompanyType below passes 1.
                                                im.ImType = Tool.UTool.SafeInt(imdata.InnerText, 0);
                                            }
                                        }
                                        info.Im.Add(im);
                                    }
                                    else if (data.Name == "Companylist")
                                    {
                                        // One OrganizationInfo per Companylist element, holding
                                        // the name, address and type found among its children.
                                        if (info.Organization == null)
                                        {
                                            info.Organization = new List<OrganizationInfo>();
                                        }
                                        var oi = new OrganizationInfo();
                                        foreach (XmlNode companyData in data.ChildNodes)
                                        {
                                            if (companyData.Name == "Company")
                                            {
                                                oi.OrganizationName = companyData.InnerText;
                                            }
                                            else if (companyData.Name == "CompanyAdd")
                                            {
                                                oi.OrganizationAddress = companyData.InnerText;
                                            }
                                            else if (companyData.Name == "CompanyType")
                                            {
                                                oi.OrganizationType = Tool.UTool.SafeInt(companyData.InnerText, 1);
                                            }
                                        }
                                        info.Organization.Add(oi);
                                    }
                                    else if (data.Name == "ContactRemark")
                                    {
                                        info.Note = data.InnerText;
                                    }
                                    else if (data.Name == "Citys")
                                    {
                                        // One AddressBookInfo per Citys element; AddressBook stays
                                        // null when the contact has none.
                                        if (info.AddressBook == null)
                                        {
                                            info.AddressBook = new List<AddressBookInfo>();
                                        }
                                        var adressBookInfo = new AddressBookInfo();
                                        foreach (XmlNode addressData in data.ChildNodes)
                                        {
                                            if (addressData.Name == "cdity")
                                            {
                                                // The address text is pipe-separated as street,
                                                // city, province, zip; for example "A|B|C|D" gives
                                                // Street A, City B, Provinces C, ZipCode D. Text
                                                // with fewer than four parts throws
                                                // IndexOutOfRangeException and aborts the load.
                                                var arrAddress = addressData.InnerText.Split('|');
                                                adressBookInfo.Street = arrAddress[0];
                                                adressBookInfo.City = arrAddress[1];
                                                adressBookInfo.Provinces = arrAddress[2];
                                                adressBookInfo.ZipCode = arrAddress[3];
                                            }
                                            else if (addressData.Name == "cityType")
                                            {
                                                // int.Parse here throws on bad text, ending the load
                                                // through the catch below.
                                                adressBookInfo.AddressType = int.Parse(addressData.InnerText);
                                            }
                                        }
                                        info.AddressBook.Add(adressBookInfo);
                                    }
                                }
                                // A contact is added even when it carried no ContactId or
                                // ContactName element, in which case it has Id 0 and a null Name.
                                list.Add(info);
                            }
                        }
                    }
                    return list;
                }
                catch
                {
                    // On any parse or transport failure the partial list is not kept, so the next
                    // get asks the phone again, and the error goes to the caller.
                    list = null;
                    throw;
                }
            }
            set
            {
                list = value;
            }
        }
        /// <summary>
        /// The group list is fetched once and cached in groupList. Unlike List, this getter does
        /// not check the USB connection and catches nothing. groupList is assigned only after
        /// SendData returns, so a failed send leaves it null and the next get retries; a parse
        /// error after that point keeps the groups added so far.
        /// </summary>
        public override List<GroupInfo> GroupList
        {
            get
            {
                if (groupList == null)
                {
                    var info = mobile.ConnectionMobile.SendData(CommandCodeEnum.GetContactsGroup);
                    groupList = new List<GroupInfo>();
                    var doc = new XmlDocument();
                    doc.LoadXml(info);
                    var commandContent = doc.SelectSingleNode("root/command_content");
                    foreach (XmlNode group in commandContent.ChildNodes)
                    {
                        // Only children named group are read; each yields a GroupInfo from its
                        // GroupId and GroupName elements.
                        if (group.Name == "group")
                        {
                            var temp = new GroupInfo();
                            foreach (XmlNode data in group.ChildNodes)
                            {
                                if (data.Name == "GroupId")
                                {
                                    temp.GroupId = int.Parse(data.InnerText.ToString());
                                }
                                else if (data.Name == "GroupName")
                                {
                                    temp.GroupName = data.InnerText.ToString();
                                }
                            }
                            groupList.Add(temp);
                        }
                    }
                }
                return groupList;
            }
        }

        /// <summary>
        /// Parses one contact from a '*'-separated record. With ten or more fields, the first two
        /// are the group id and group name, and everything else shifts by two. After the id and
        /// name come comma lists for phones, emails, IMs, addresses, organizations and the remark.
        /// In each list, item 0 is skipped and later items are '|'-separated. Example:
        /// "3*Work*12*Ann*,555|1*,0|a@b*,*,*,*,hi" gives group 3 "Work", Id 12, Name Ann, phone 555
        /// of type 1, mail a@b of type 0 and Note "hi".
        /// </summary>
        private ContactInfo CreateContact(string str)
        {
            var contact = new ContactInfo();
            var arr = str.Split('*');
            var offset = 0;
            // An empty string yields null. Otherwise, a record with fewer than ten fields must
            // still reach index 7, or indexing below throws.
            if (str.Length > 0)
            {
                if (arr.Length >= 10)
                {
                    // A group id of "0" means no group. In that case only the fixed group with id
                    // 0 is ensured to exist, and the contact keeps its default GroupId and
                    // GroupName.
                    if (arr[0] != "0")
                    {
                        // The group is added once, looked up by the name arr[1] it is stored under.
                        if (GroupList.Where(com => com.GroupName == arr[1]).ToArray().Length <= 0)
                        {
                            var gi = new GroupInfo();
                            gi.GroupName = arr[1];
                            gi.GroupId = int.Parse(arr[0]);
                            GroupList.Add(gi);
                        }
                        contact.GroupName = arr[1];
                        contact.GroupId = int.Parse(arr[0]);
                    }
                    else
                    {
                        // This fixed name is matched literally, so the group with id 0 is added
                        // only once across records.
                        if (GroupList.Where(com => com.GroupName == "未分组").ToArray().Length <= 0)
                        {
                            var gi = new GroupInfo();
                            gi.GroupName = "未分组";
                            gi.GroupId = 0;
                            GroupList.Add(gi);
                        }
                    }
                    offset = 2;
                }

                // With offset 0 the id is field 0; with offset 2 it is field 2. int.Parse throws
                // on a non-numeric id.
                contact.Id = int.Parse(arr[offset]);
                contact.Name = arr[offset + 1];

                #region Telephone

                // For example ",555|1" splits into "" and "555|1", which gives phone 555 with type
                // 1. Phone items are number|type, and a missing type part throws.
                var items = arr[offset + 2].Split(',');
                if (items.Length > 1)
                {
                    contact.Telephone = new List<TelephoneInfo>();

                    for (int i = 1; i < items.Length; i++)
                    {
                        var parts = items[i].Split('|');
                        var telInto = new TelephoneInfo();
                        telInto.Telephone = parts[0];
                        telInto.TelephoneType = int.Parse(parts[1]);
                        contact.Telephone.Add(telInto);
                    }
                }

                #endregion

                #region Email

                items = arr[offset + 3].Split(',');
                if (items.Length > 1)
                {
                    contact.MailBox = new List<MailboxInfo>();
                    for (int i = 1; i < items.Length; i++)
                    {
                        var parts = items[i].Split('|');
                        var mail = new MailboxInfo();
                        // Email items are type|address, the reverse of the phone order; for
                        // example "0|a@b" gives MailType 0 and Mail a@b.
                        mail.Mail = parts[1];
                        mail.MailType = int.Parse(parts[0]);
                        contact.MailBox.Add(mail);
                    }
                }

                #endregion

                #region Im

                items = arr[offset + 4].Split(',');
                if (items.Length > 1)
                {
                    contact.Im = new List<IMInfo>();
                    for (int i = 1; i < items.Length; i++)
                    {
                        var parts = items[i].Split('|');
                        var im = new IMInfo();
                        // IM items are also type first, and the type goes through SafeInt with 0
                        // as the default argument.
                        im.ImData = parts[1];
                        im.ImType = Tool.UTool.SafeInt(parts[0], 0);
                        contact.Im.Add(im);
                    }
                }

                #endregion

                #region AddressBook

                items = arr[offset + 5].Split(',');
                if (items.Length > 1)
                {
                    contact.AddressBook = new List<AddressBookInfo>();
                    for (int i = 1; i < items.Length; i++)
                    {
                        var parts = items[i].Split('|');
                        var AddressBook = new AddressBookInfo();
                        // Only Street is required. Later parts are set when present, so
                        // "Main|Town" fills Street and City and leaves Provinces, ZipCode and
                        // AddressType unset.
                        AddressBook.Street = parts[0];
                        if (parts.Length >= 2)
                        {
                            AddressBook.City = parts[1];
                        }
                        if (parts.Length >= 3)
                        {
                            AddressBook.Provinces = parts[2];
                        }
                        if (parts.Length >= 4)
                        {
                            AddressBook.ZipCode = parts[3];
                        }
                        if (parts.Length >= 5)
                        {
                            AddressBook.AddressType = int.Parse(parts[4]);
                        }
                        contact.AddressBook.Add(AddressBook);
                    }
                }

                #endregion

                #region Org

                items = arr[offset + 6].Split(',');
                if (items.Length > 1)
                {
                    contact.Organization = new List<OrganizationInfo>();
                    for (int i = 1; i < items.Length; i++)
                    {
                        var parts = items[i].Split('|');
                        var org = new OrganizationInfo();
                        // Organization items are name|address with no type, and both parts must be
                        // present.
                        org.OrganizationAddress = parts[1];
                        org.OrganizationName = parts[0];
                        contact.Organization.Add(org);
                    }
                }

                #endregion

                #region Remark

                items = arr[offset + 7].Split(',');

                if (items.Length > 1)
                {
                    // Each item overwrites Note, so only the last one remains; for example ",a,b"
                    // leaves Note as "b".
                    for (int i = 1; i < items.Length; i++)
                    {
                        contact.Note = items[i];
                    }
                }

                #endregion

                // Asks the connection to copy the contact's photo to Contact/<name>.png, using the
                // contact id in the request string; the file name depends on the name, so two
                // contacts with the same name share one file.
                mobile.ConnectionMobile.GetDatafile("contactpoho|" + contact.Id + "&", "Contact/" + contact.Name + ".png");

                File.Exists("Contact/" + contact.Name + ".png");
                return contact;
            }
            else
            {
                return null;
            }
        }
    }
}
