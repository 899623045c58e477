/*
 * Reads and writes the local SQLite database that holds the listening port, saved login accounts
 * and software-library paths, with one method per statement. Each call hands SQLiteHelper the
 * connection string and an object array whose values follow the order of the @ placeholders in the
 * SQL. Instance() returns one shared object. ReceivingProgram stores its port here, and UsersTool
 * uses the account methods during login.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using U.Tool;
using System.Data;
using U.SQLLite;
using U.LoggerService;

namespace U.Program
{
    /// <summary>
    /// SQLLite数据
    /// </summary>
    public class SqlProgram
    {
        /// <summary>
        /// 文件路径
        /// </summary>
        string connectionString = "Data Source=" + UTool.GetLocation() + "\\db\\UPhone_Pc.db";

        private static SqlProgram _Instance;

        #region 端口

        /// <summary>
        /// 端口 新建 修改
        /// </summary>
        /// <param name="Port"></param>
        public void PortCreateUpdate(int Port)
        {
            // U_Port is kept to one row. The row is inserted when PortSelect reports 0, and
            // otherwise every row is updated, because the UPDATE has no WHERE.
            object[] objs = new object[]{
                Port
            };
            if (PortSelect() == 0)
            {
                SQLiteHelper.ExecuteNonQuery(connectionString, "INSERT INTO U_Port Values(@Port)", objs);
                return;
            }
            SQLiteHelper.ExecuteNonQuery(connectionString, "Update U_Port set  Port=@Port ", objs);
        }

        /// <summary>
        /// 端口查询
        /// </summary>
        /// <returns></returns>
        public int PortSelect()
        {
            // The scalar is the first column of the first row. A null result, which ExecuteScalar
            // gives for an empty table, returns 0, and a non-numeric value makes int.Parse throw.
            object obj = SQLiteHelper.ExecuteScalar(connectionString, "Select * from U_Port");
            if (obj == null)
            {
                return 0;
            }
            return int.Parse(obj.ToString());
        }

        /// <summary>
        /// 实例化
        /// </summary>
        /// <returns></returns>
        public static SqlProgram Instance()
        {
            // Creates the shared instance on the first call and returns that same object
            // afterwards.
            if (_Instance == null)
            {
                _Instance = new SqlProgram();
            }
            return _Instance;
        }
        #endregion

        #region 登录信息

        /// <summary>
        /// 创建
        /// </summary>
        /// <param name="info"></param>
        public void UserCreate(UserInfo info)
        {
            // FinallyLogin is stored as the 14-digit number yyyyMMddHHmmss, so a larger number is
            // a later time and ORDER BY FinallyLogin DESC lists the newest first. The INSERT has
            // no column list, so the array must follow the table's column order.
            object[] objs = new object[]{
                info.UserName,
                info.AutoLogin,
                long.Parse(info.FinallyLogin.ToString("yyyyMMddHHmmss")),
                info.Photos,
                info.BaseName,
                info.UserPwd,
                info.StoresName
            };

            SQLiteHelper.ExecuteNonQuery(connectionString, "INSERT INTO U_NewUserInfo Values(@UserName,@AutoLogin,@FinallyLogin,@Photos,@BaseName,@UserPwd,@StoresName)", objs);
        }

      
        /// <summary>
        /// 查询
        /// </summary>
        /// <param name="UserName"></param>
        /// <returns></returns>
        public UserInfo UserSelect(string UserName)
        {
            object[] objs = new object[]{
                UserName
            };

            using (IDataReader dr = SQLiteHelper.ExecuteReader(connectionString, "Select * from U_NewUserInfo where UserName=@UserName", objs))
            {
                // Only the first matching row is used; a name that isn't stored gives null.
                if (dr.Read())
                {
                    return UserSet(dr);
                }
                return null;
            }
        }
        /// <summary>
        /// 查询自动登录的账号
        /// </summary>
        /// <returns></returns>
        public UserInfo UserSelect()
        {
            // Only accounts with AutoLogin = 1 qualify, and among those the latest FinallyLogin
            // wins. Null means no account is set for automatic login.
            using (IDataReader dr = SQLiteHelper.ExecuteReader(connectionString, "Select  * from U_NewUserInfo where AutoLogin=1 order by FinallyLogin desc"))
            {
                if (dr.Read())
                {
                    return UserSet(dr);
                }
                return null;
            }
        }


        /// <summary>
        /// Reads the current row by column name. AutoLogin goes through int.Parse, FinallyLogin's
        /// number is converted back by UTool.GetDateTime, and an empty Photos value becomes
        /// "not.png" through the UserInfo setter.
        /// </summary>
        public UserInfo UserSet(IDataReader reader)
        {
            UserInfo info = new UserInfo();
            info.UserName = reader["UserName"].ToString();
            info.AutoLogin = int.Parse(reader["AutoLogin"].ToString());
            info.FinallyLogin = UTool.GetDateTime(reader["FinallyLogin"].ToString());
            info.Photos = reader["Photos"].ToString();
            info.BaseName = reader["BaseName"].ToString();
            info.UserPwd = reader["UserPwd"].ToString();
            info.StoresName = reader["StoresName"].ToString();
            return info;
        }

        /// <summary>
        /// 更改登录时间
        /// </summary>
        /// <param name="UserName"></param>
        public void UserUpdateFinallyLogin(string UserName)
        {
            // Stamps the current local time in the same yyyyMMddHHmmss form that UserCreate uses.
            object[] objs = new object[]{
               long.Parse( DateTime.Now.ToString("yyyyMMddHHmmss")),UserName
            };
            SQLiteHelper.ExecuteNonQuery(connectionString, "Update U_NewUserInfo set FinallyLogin=@FinallyLogin where UserName=@UserName", objs);
        }

        /// <summary>
        /// 更改
        /// </summary>
        /// <param name="UserName"></param>
        public void UserUpdate(string UserName, string pwd, string poto, string StoresName, int autologin)
        {
            object[] objs = new object[]{
               poto,pwd,StoresName,autologin,UserName
            };
            // FinallyLogin is left untouched here; UsersTool.Login restamps it separately through
            // UserUpdateFinallyLogin.
            SQLiteHelper.ExecuteNonQuery(connectionString, "Update U_NewUserInfo set Photos=@Photos,UserPwd=@pwd ,StoresName=@StoresName, Autologin=@autologin  where UserName=@UserName", objs);
        }

        /// <summary>
        /// 删除账户数据
        /// </summary>
        /// <param name="UserName"></param>
        public void UserDelete(string UserName)
        {
            object[] objs = new object[] {
                UserName
            };
            SQLiteHelper.ExecuteNonQuery(connectionString, "Delete from U_NewUserInfo where UserName=@UserName", objs);
        }

        /// <summary>
        /// 查询全部
        /// </summary>
        /// <returns></returns>
        public List<UserInfo> UserSelectList()
        {
            // Returns all saved accounts with the newest login first; an empty table gives an
            // empty list.
            using (IDataReader dr = SQLiteHelper.ExecuteReader(connectionString, "Select * from U_NewUserInfo  order by FinallyLogin desc"))
            {
                List<UserInfo> list = new List<UserInfo>();
                while (dr.Read())
                {
                    list.Add(UserSet(dr));
                }
                return list;
            }
        }

        #endregion

        #region 软件库

        /// <summary>
        /// 查询软件库
        /// </summary>
        /// <returns></returns>
        public List<SoftwareLibraryInfo> SoftwareSelect()
        {
            using (IDataReader dr = SQLiteHelper.ExecuteReader(connectionString, "Select * from U_Software   "))
            {
                List<SoftwareLibraryInfo> list = new List<SoftwareLibraryInfo>();
                while (dr.Read())
                {
                    SoftwareLibraryInfo info = new SoftwareLibraryInfo();
                    // Columns are read by position, with 0 as the path and 1 as the name, matching
                    // the VALUES order in SoftwareCreate.
                    info.Path = dr[0].ToString();
                    info.SoftwaredName = dr[1].ToString();
                    list.Add(info);
                }
                return list;
            }
        }
        /// <summary>
        /// 创建软件库
        /// </summary>
        /// <param name="info"></param>
        public void SoftwareCreate(SoftwareLibraryInfo info)
        {
            object[] objs = new object[]{
                 info.Path,
                info.SoftwaredName
            };
            SQLiteHelper.ExecuteNonQuery(connectionString, "Insert into U_Software VALUES(@SoftwaredPath,@SoftwaredName)", objs);
        }

        /// <summary>
        /// 更改软件库
        /// </summary>
        /// <param name="info"></param>
        public void SoftwareUpdate(SoftwareLibraryInfo info)
        {
            object[] objs = new object[]{
                 info.Path,
                info.SoftwaredName
            };
            // The name is the key, so every row with that name gets the new path and an unknown
            // name changes nothing.
            SQLiteHelper.ExecuteNonQuery(connectionString, "Update  U_Software set SoftwaredPath= @SoftwaredPath Where SoftwaredName=@SoftwaredName", objs);

        }

        /// <summary>
        /// 删除软件库
        /// </summary>
        /// <param name="SoftwaredName"></param>
        public void SoftwareDelete(string SoftwaredName)
        {
            object[] objs = new object[]{
               SoftwaredName
            };
            // Removes every row with that name.
            SQLiteHelper.ExecuteNonQuery(connectionString, "Delete from U_Software Where SoftwaredName=@SoftwaredName", objs);

        }
        #endregion
    }
}
