/*
 * Holds one saved login account, as SqlProgram stores it in U_NewUserInfo and reads it back, and
 * as UsersTool passes it to LoginAction. Every property is a plain field wrapper except Photos.
 */
using System;

namespace U.Program
{
    /// <summary>
    /// 用户登录数据
    /// </summary>
    public class UserInfo
    {
        /// <summary>
        /// 用户名
        /// </summary>
        private string userName;
        /// <summary>
        /// 1 marks the account for automatic login, which is the value SqlProgram.UserSelect()
        /// filters on.
        /// </summary>
        private int autoLogin;
        /// <summary>
        /// 最后登录时间
        /// </summary>
        private DateTime finallyLogin;

        private string photos;
        private string baseName;
        /// <summary>
        /// U1通密码
        /// </summary>
        private string userPwd;
        /// <summary>
        /// 门店名称
        /// </summary>
        private string storesName;


        public string UserName
        {
            get { return userName; }
            set { userName = value; }
        }

        public int AutoLogin
        {
            get { return autoLogin; }
            set { autoLogin = value; }
        }

        public DateTime FinallyLogin
        {
            get { return finallyLogin; }
            set { finallyLogin = value; }
        }

        /// <summary>
        /// 头像
        /// </summary>
        public string Photos
        {
            get { return photos; }
            set
            {

                // Null or empty input is replaced by "not.png", so after any set the getter never
                // returns null or empty. The "" that UsersTool.Login assigns ends up stored as
                // "not.png".
                photos = value;
                if (string.IsNullOrEmpty(value))
                {
                    photos = "not.png";
                }
            }
        }

        /// <summary>
        /// 姓名
        /// </summary>
        public string BaseName
        {
            get { return baseName; }
            set { baseName = value; }
        }

        public string UserPwd
        {
            get { return userPwd; }
            set { userPwd = value; }
        }

        public string StoresName
        {
            get { return storesName; }
            set { storesName = value; }
        }
    }
}
