/*
 * Holds one contact group's name and numeric id, plus a list of contact ids that the caller fills.
 */
using System;
using System.Collections.Generic;
using Thought;

namespace U.Mobile
{
    public class GroupInfo
    {
        #region  Attribute

        private string  groupName;

        private int groupId;

        private List<int> contactList;

        #endregion

        #region  Operation

        public string GroupName
        {
            get
            {
                return groupName;
            }
            set
            {
                groupName = value;
            }
        }

        public int GroupId
        {
            get
            {
                return groupId;
            }
            set
            {
                groupId = value;
            }
        }
        

        /// <summary>
        /// Created empty on first read, so the getter never returns null, even after null has been
        /// assigned through the setter.
        /// </summary>
        public List<int> ContactList
        {
            get
            {
                if (contactList == null)
                {
                    contactList = new List<int>();
                }
                return contactList;
            }
            set
            {
                contactList = value;
            }
        }


        #endregion
    }
}
