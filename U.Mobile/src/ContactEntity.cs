/*
 * Plain data holders for one contact record. ContactInfo carries name parts, group, photo bytes,
 * note, nickname, birthday and lists of phone, mail, IM, address, organization and URL entries,
 * and OrganizationInfo describes one company entry inside the Organization list. Both classes only
 * store values through get/set pairs with no checks, so any string may be null and any int reads 0
 * until set. Of the list properties, only UrlList creates its list on first read; Telephone,
 * MailBox, Im, AddressBook and Organization stay null until a caller assigns them, so code that
 * adds entries must create those lists first.
 */
using System;
using System.Collections.Generic;
using U.Tool;

namespace U.Mobile
{
    /// <summary>
    /// 公司联络人对象
    /// </summary>
    public class OrganizationInfo
    {
        private string organizationName;

        private string organizationAddress;

        /// <summary>
        /// Numeric category with no mapping in this class; it reads 0 when never set, so 0 cannot
        /// be told apart from an unset value.
        /// </summary>
        private int organizationType;

        private string department;

        private string jobTitle;

        /// <summary>
        /// 公司名称
        /// </summary>
        public string OrganizationName
        {
            get
            {
                return this.organizationName;
            }
            set
            {
                this.organizationName = value;
            }
        }

        /// <summary>
        /// 公司地址
        /// </summary>
        public string OrganizationAddress
        {
            get
            {
                return this.organizationAddress;
            }
            set
            {
                this.organizationAddress = value;
            }
        }

        /// <summary>
        /// 类别
        /// </summary>
        public int OrganizationType
        {
            get
            {
                return this.organizationType;
            }
            set
            {
                this.organizationType = value;
            }
        }

        /// <summary>
        /// 部门
        /// </summary>
        public string Department
        {
            get
            {
                return this.department;
            }
            set
            {
                this.department = value;
            }
        }

        /// <summary>
        /// 岗位
        /// </summary>
        public string JobTitle
        {
            get
            {
                return this.jobTitle;
            }
            set
            {
                this.jobTitle = value;
            }
        }
    }

    /// <summary>
    /// 联系人对象
    /// </summary>
    public class ContactInfo
    {
        /// <summary>
        /// Separate from Name and not derived from it; setting one never updates the other.
        /// </summary>
        private string firstPhonetic;

        private string lastPhonetic;

        private string middle;

        private string groupName;

        /// <summary>
        /// Group number stored beside groupName; the class never checks that the two agree.
        /// </summary>
        private int groupId;

        /// <summary>
        /// Raw image bytes. The property hands back this same array, so changes a caller makes to
        /// its elements change the stored photo.
        /// </summary>
        private byte[] headPoto;

        /// <summary>
        /// Record number; 0 until assigned.
        /// </summary>
        private int id;

        private string name;

        private string betweenName;

        /// <summary>
        /// Null until the Telephone setter runs, unlike urlList, which is created on demand.
        /// </summary>
        private List<TelephoneInfo> telephone;

        private List<MailboxInfo> mailBox;

        private List<IMInfo> im;

        private List<AddressBookInfo> addressBook;

        /// <summary>
        /// Each OrganizationInfo is one company entry; null until assigned.
        /// </summary>
        private List<OrganizationInfo> organization;

        private string note;

        private string nickname;

        /// <summary>
        /// Nullable so that a missing birthday is null rather than DateTime.MinValue.
        /// </summary>
        private DateTime? birthday;

        /// <summary>
        /// Filled lazily by the UrlList getter.
        /// </summary>
        private List<UrlInfo> urlList;

        /// <summary>
        /// 拼音
        /// </summary>
        public string FirstPhonetic
        {
            get
            {
                return this.firstPhonetic;
            }
            set
            {
                this.firstPhonetic = value;
            }
        }

        public string LastPhonetic
        {
            get
            {
                return this.lastPhonetic;
            }
            set
            {
                this.lastPhonetic = value;
            }
        }

        public string Middle
        {
            get
            {
                return this.middle;
            }
            set
            {
                this.middle = value;
            }
        }

        public string GroupName
        {
            get
            {
                return this.groupName;
            }
            set
            {
                this.groupName = value;
            }
        }

        public int GroupId
        {
            get
            {
                return this.groupId;
            }
            set
            {
                this.groupId = value;
            }
        }

        /// <summary>
        /// 头像
        /// </summary>
        public byte[] HeadPoto
        {
            get
            {
                return this.headPoto;
            }
            set
            {
                this.headPoto = value;
            }
        }

        public int Id
        {
            get
            {
                return this.id;
            }
            set
            {
                this.id = value;
            }
        }

        public string Name
        {
            get
            {
                return this.name;
            }
            set
            {
                this.name = value;
            }
        }

        public string BetweenName
        {
            get
            {
                return this.betweenName;
            }
            set
            {
                this.betweenName = value;
            }
        }

        /// <summary>
        /// 电话信息
        /// </summary>
        public List<TelephoneInfo> Telephone
        {
            // Returns the stored list itself, so adding to the returned list changes this contact
            // directly.
            get
            {
                return this.telephone;
            }
            set
            {
                this.telephone = value;
            }
        }

        /// <summary>
        /// 邮件信息
        /// </summary>
        public List<MailboxInfo> MailBox
        {
            get
            {
                return this.mailBox;
            }
            set
            {
                this.mailBox = value;
            }
        }

        /// <summary>
        /// IM即时通讯信息
        /// </summary>
        public List<IMInfo> Im
        {
            get
            {
                return this.im;
            }
            set
            {
                this.im = value;
            }
        }

        /// <summary>
        /// 地址信息
        /// </summary>
        public List<AddressBookInfo> AddressBook
        {
            get
            {
                return this.addressBook;
            }
            set
            {
                this.addressBook = value;
            }
        }

        /// <summary>
        /// 公司信息
        /// </summary>
        public List<OrganizationInfo> Organization
        {
            get
            {
                return this.organization;
            }
            set
            {
                this.organization = value;
            }
        }

        public string Note
        {
            get
            {
                return this.note;
            }
            set
            {
                this.note = value;
            }
        }

        /// <summary>
        /// 昵称
        /// </summary>
        public string Nickname
        {
            get
            {
                return this.nickname;
            }
            set
            {
                this.nickname = value;
            }
        }

        /// <summary>
        /// 生日
        /// </summary>
        public DateTime? Birthday
        {
            get
            {
                return this.birthday;
            }
            set
            {
                this.birthday = value;
            }
        }

        /// <summary>
        /// 网址集合
        /// </summary>
        public List<UrlInfo> UrlList
        {
            // Creates an empty list on first read so callers can Add without a null check.
            // Assigning null through the setter makes the next read create a fresh empty list
            // instead of returning null.
            get
            {
                if (this.urlList == null)
                {
                    this.urlList = new List<UrlInfo>();
                }
                return this.urlList;
            }
            set
            {
                this.urlList = value;
            }
        }

    }
}
