/*
 * Base class for a phone's contact book. Subclasses supply List and GroupList, and the methods
 * here filter, reload and export those contacts. refresh clears the cached list field and reads
 * List again, which leaves reloading to the subclass getter. DerivedContact turns each selected
 * contact into a vCard with the Thought.vCards library, mapping numeric field types through the
 * phone's GetDataType, and writes one .vcf file per contact into a dated folder under the given
 * path.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Drawing;
using Thought.vCards;
using System.Windows.Forms;

namespace U.Mobile
{
   public abstract class ContactSms
    {

       /// <summary>
       /// 通讯录对象列表
       /// </summary>
       protected List<ContactInfo> list;

       /// <summary>
       /// 手机对象
       /// </summary>
       protected Mobile mobile;
       /// <summary>
       /// 通讯录列表
       /// </summary>
       public abstract List<ContactInfo> List { get;  set; }

       /// <summary>
       /// 分组列表
       /// </summary>
       protected List<GroupInfo> groupList;
       /// <summary>
       /// DerivedContact looks groups up in the groupList field directly rather than through this
       /// property.
       /// </summary>
       public abstract List<GroupInfo> GroupList { get; }


       /// <summary>
       /// Keeps the phone whose GetDataType maps the numeric phone, mail and address types during
       /// export.
       /// </summary>
       public ContactSms(Mobile _mobile) {
           mobile = _mobile;
       }
      /// <summary>
      /// 选择列表
      /// </summary>
      /// <param name="groupId"></param>
      /// <returns></returns>
       public List<ContactInfo> SelectList(int groupId)
       {

           // Reads List on each call and returns a new list of the contacts in that group, empty
           // when none match.
           return List.Where(com => com.GroupId == groupId).ToList();
       }


       /// <summary>
       /// 刷新通讯录
       /// </summary>
       /// <returns></returns>
       public List<ContactInfo> refresh()
       {
           list = null;
           // Returns whatever List yields once the field is cleared.
           return List;
       }

       /// <summary>
       /// 联系人导出
       /// </summary>
       /// <param name="path"></param>
       /// <param name="idlist"></param>
       /// <returns></returns>
       public string DerivedContact(string path, string idlist)
       {
           // Ids are compared as exact strings with Id.ToString(). "3,7" selects ids 3 and 7, but
           // "3, 7" yields " 7", which matches no contact.
           string[] idl = idlist.Split(',');
          
           // Backslash-joined folder name ending in today's date as yyyy-MM-dd, so every export on
           // the same day shares one folder.
           string filepach = path + @"\天嗨助手通讯录备份" + DateTime.Today.ToString("yyyy-MM-dd");
           if (!System.IO.Directory.Exists(filepach))
           {
               System.IO.Directory.CreateDirectory(filepach);
           }
           else
           {
               // CreateDirectory does nothing for an existing folder. Files from an earlier export
               // that day with the same names are overwritten, since the writer below does not
               // append.
               System.IO.Directory.CreateDirectory(filepach);
           }

           // The file names written by this export.
           HashSet<string> written = new HashSet<string>();
           // List is read through the property on every pass and index.
           for (int num = 0; num < List.Count; num++)
           {
               // Any exception while building or writing one contact skips that contact silently,
               // and the loop goes on.
               try
               {
                       ContactInfo info = List[num];
                       // Only the contacts whose Id is in idlist are exported.
                       if (!idl.Contains(info.Id.ToString()))
                       {
                           continue;
                       }
                       
                       vCard card = new vCard();

                       // A comma splits family name from given name: "A,B" gives family name A and
                       // given name B. Parts after the second are dropped, and a name without a
                       // comma becomes the given name alone.
                       string[] names = info.Name.Split(',');
                       if (names.Length > 1)
                       {
                           card.GivenName = names[1];
                           card.FamilyName = names[0];
                       }
                       else
                       {
                           card.GivenName = info.Name;
                       }
                       card.NameSuffix = info.FirstPhonetic;
                       card.NamePrefix = info.LastPhonetic;
                       card.AdditionalNames = info.Middle;
                       card.Nicknames.Add(info.Nickname);

                       if (info.Organization != null)
                       {

                           // Each organization overwrites the previous one, so the last entry
                           // wins. Its Title is the address when one is set, otherwise the job
                           // title.
                           for (int i = 0; i < info.Organization.Count; i++)
                           {

                               card.Organization = info.Organization[i].OrganizationName;
                               if (string.IsNullOrEmpty(info.Organization[i].OrganizationAddress))
                               {
                                   card.Title = info.Organization[i].JobTitle;
                               }
                               else
                               {
                                   card.Title = info.Organization[i].OrganizationAddress;
                               }

                               card.Department = info.Organization[i].Department;
                           }
                       }

                       if (info.Birthday != null)
                       {
                           card.BirthDate = info.Birthday;
                       }
                       if (info.Telephone != null)
                       {

                           for (int i = 0; i < info.Telephone.Count; i++)
                           {
                               // A type of -1 means no numeric type. The code then falls back to
                               // the iOS label, then to "1". Mail and address entries below follow
                               // the same rule.
                               if (info.Telephone[i].TelephoneType != -1)
                               {
                                   card.Phones.Add(new vCardPhone(info.Telephone[i].Telephone, mobile.GetDataType(info.Telephone[i].TelephoneType)));
                               }
                               else if(!string.IsNullOrEmpty(info.Telephone[i].IosType))
                               {
                                   card.Phones.Add(new vCardPhone(info.Telephone[i].Telephone,info.Telephone[i].IosType));
                               }
                               else
                               {
                                   card.Phones.Add(new vCardPhone(info.Telephone[i].Telephone, "1"));
                               }
                           }
                       }

                       if (info.MailBox != null)
                       {
                           for (int i = 0; i < info.MailBox.Count; i++)
                           {
                               if (info.MailBox[i].MailType != -1)
                               {
                                   card.EmailAddresses.Add(new vCardEmailAddress(info.MailBox[i].Mail, mobile.GetDataType(info.MailBox[i].MailType)));
                               }
                               else if (!string.IsNullOrEmpty(info.MailBox[i].IosType))
                               {
                                   card.EmailAddresses.Add(new vCardEmailAddress(info.MailBox[i].Mail, info.MailBox[i].IosType));
                               }
                               else
                               {
                                   card.EmailAddresses.Add(new vCardEmailAddress(info.MailBox[i].Mail, "1"));
                               }
                           }

                       }

                       if (info.AddressBook != null)
                       {
                           for (int i = 0; i < info.AddressBook.Count; i++)
                           {
                               vCardDeliveryAddress address = new vCardDeliveryAddress();

                               address.City = info.AddressBook[i].City;
                               address.Region = info.AddressBook[i].Provinces;
                               address.PostalCode = info.AddressBook[i].ZipCode;
                               address.Street = info.AddressBook[i].Street;
                              
                               if (info.AddressBook[i].AddressType != -1)
                               {

                                   address.AddressType = mobile.GetDataType(info.AddressBook[i].AddressType);

                               }
                               else  if(!string.IsNullOrEmpty(info.AddressBook[i].IosType))
                               {
                                   address.AddressType = info.AddressBook[i].IosType;
                               }
                               else
                               {
                                   address.AddressType ="1" ;

                               }

                               card.DeliveryAddresses.Add(address);
                           }
                       }




                       // GroupId 0 means no group. A missing group name is filled from groupList
                       // and kept on the contact, then written into the card's Role.
                       if (info.GroupId != 0)
                       {
                           if (string.IsNullOrEmpty(info.GroupName))
                           {
                               GroupInfo groupinfo = groupList.FirstOrDefault(com => com.GroupId == info.GroupId);
                               if (groupinfo != null) {
                                   info.GroupName = groupinfo.GroupName;
                               }
                                
                           }


                           card.Role = info.GroupName;
                       }

                       // A note is added to every card, even when the contact has none.
                       vCardNote vc = new vCardNote(info.Note);
                       card.Notes.Add(vc);

                       if (info.Im != null)
                       {
                           StringBuilder stb = new StringBuilder();
                           for (int i = 0; i < info.Im.Count; i++)
                           {

                               // Each IM entry is written as data|type|iOS type, joined with the
                               // separator UTool.IsTop returns for index i, and stored in the
                               // card's Mailer field.
                               stb.Append(U.Tool.UTool.IsTop(i, ",")+info.Im[i].ImData + "|" + info.Im[i].ImType+"|"+info.Im[i].IosImType);
                           }
                           card.Mailer = stb.ToString();
                       }

                       if (info.HeadPoto != null)
                       {
                           card.Photos.Add(new vCardPhoto(info.HeadPoto));
                       }

                       // Local photo data is embedded and internet images are not; text uses
                       // quoted-printable encoding.
                       vCardStandardWriter w = new vCardStandardWriter();
                       w.EmbedInternetImages = false;
                       w.EmbedLocalImages = true;

                       w.Options = Thought.vCards.vCardStandardWriterOptions.UseQuotedPrintable;


                       // The file is named given name plus family name, with the contact's id added
                       // when that name is already written, so two contacts with the same name keep
                       // a file each; an empty name gives ".vcf".
                       string file = ToFileName(card.GivenName + card.FamilyName);
                       if (!written.Add(file))
                       {
                           file += "_" + info.Id;
                       }
                       // Written in the system's default ANSI code page, replacing any file of the
                       // same name.
                       using (System.IO.StreamWriter sw = new System.IO.StreamWriter(filepach + @"//" + file + ".vcf", false,Encoding.Default))
                       {
                           w.Write(card, sw);
                       }


               }
               catch {

               }
           }
           // Returns the folder path even when no contact was written.
           return filepach;

       }

       /// <summary>
       /// Replaces each character that Path.GetInvalidFileNameChars lists with '_': "A/B" becomes
       /// "A_B". Null or empty input is returned unchanged.
       /// </summary>
       private static string ToFileName(string name)
       {
           if (string.IsNullOrEmpty(name))
           {
               return name;
           }
           char[] invalid = System.IO.Path.GetInvalidFileNameChars();
           StringBuilder sb = new StringBuilder(name.Length);
           foreach (char c in name)
           {
               sb.Append(Array.IndexOf(invalid, c) >= 0 ? '_' : c);
           }
           return sb.ToString();
       }

    }
}
