/*
 * Handles account login from one shared instance. The constructor loads every saved account from
 * SqlProgram into LoginUser. Login checks credentials through WebServiceProvider.Login, then
 * creates or updates the local record and reports the outcome through LoginAction. It also repeats
 * HttpWebInterfaceTool's brand lookup over the same resource, with its own cached list.
 */
using System;
using System.Collections.Generic;
using U.Tool;
using U.Tool.SysWebServices;
using U.LoggerService;

namespace U.Program
{
    /// <summary>
    /// 用户登录类
    /// </summary>
    public class UsersTool
    {
        private static UsersTool _UsersTool;
        /// <summary>
        /// 用户实体
        /// </summary>
        public manager User;

        List<string> BrandList;

        private void LoadBrandList()
        {

            // Loads only once. CRLF splitting leaves empty entries, and those are skipped.
            if (BrandList == null)
            {
                BrandList = new List<string>();
                var res = Resources.brand;
                if (res != string.Empty)
                {
                    var lines = res.Split("\r\n".ToCharArray());
                    for (int i = 0; i < lines.Length; i++)
                    {
                        if (lines[i] != string.Empty)
                        {
                            BrandList.Add(lines[i]);
                        }
                    }
                }
            }
        }

        public string GetBrand(string str)
        {
            LoadBrandList();
            // Follows the same rule as HttpWebInterfaceTool.GetBrand: the first line containing
            // str, ignoring case, gives its second '|' field; otherwise str is returned.
            for (int i = 0; i < BrandList.Count; i++)
            {
                if (BrandList[i].ToLower().IndexOf(str.ToLower()) != -1)
                {
                    return BrandList[i].Split('|')[1];
                }
            }
            return str;
        }

        /// <summary>
        /// 实例化
        /// </summary>
        /// <returns></returns>
        public static UsersTool Instance()
        {
            // The first call runs the constructor, which queries the database for saved accounts.
            if (_UsersTool == null)
            {
                _UsersTool = new UsersTool();
            }
            return _UsersTool;
        }

        public List<UserInfo> LoginUser = new List<UserInfo>();

        public UsersTool()
        {
            LoginUser = SqlProgram.Instance().UserSelectList();
        }

        public Action<UserInfo> LoginAction;
        private void OnLoginAction(UserInfo info)
        {
            if (LoginAction != null)
            {
                LoginAction(info);
            }
        }

        public void  Login(string UserName, string UserPwd, int autologin)
        {
            // A null manager means the credentials were rejected, and LoginAction then receives
            // null. A new account is saved and added to LoginUser only when
            // WebServiceProvider.baseinfo is set; otherwise its UserInfo still reaches LoginAction
            // but is not stored. A known account gets its password, photo, store and auto-login
            // updated and its login time restamped. Its entry in LoginUser is a separate object
            // that keeps the older values.
            manager m = WebServiceProvider.Login(UserName, UserPwd);
            if (m != null)
            {
                UserInfo info = SqlProgram.Instance().UserSelect(UserName);
                if (info == null)
                {
                    info = new UserInfo();
                    info.AutoLogin = autologin;

                    info.UserPwd = UserPwd;
                    info.FinallyLogin = DateTime.Now;
                    info.UserName = UserName;
                    info.BaseName = m.real_name;
                    info.StoresName = m.departmentname;
                    
                    if (WebServiceProvider.baseinfo != null)

                    {
                        info.Photos = "";

                        SqlProgram.Instance().UserCreate(info);
                        LoginUser.Add(info);
                    }
                }
                else
                {
                    // The setter turns "" into "not.png", and that is the value UserUpdate writes.
                    info.Photos = "";
                    SqlProgram.Instance().UserUpdate(UserName, UserPwd, info.Photos, m.departmentname, autologin);
                    SqlProgram.Instance().UserUpdateFinallyLogin(UserName);
                }

                if (m != null)
                {
                    User = m;
                }
                OnLoginAction(info);
                return;
            }
            OnLoginAction(null);
        }

        public UserInfo AutoLoogin()
        {
            // Returns the most recent account marked for automatic login, or null. No server check
            // happens here.
            return SqlProgram.Instance().UserSelect();
        }

        /// <summary>
        /// 删除用户
        /// </summary>
        /// <param name="UserName"></param>
        public void DeleteUser(string UserName)
        {
            // Deletes only the database row; LoginUser is left unchanged.
            SqlProgram.Instance().UserDelete(UserName);
        }

    }
}
