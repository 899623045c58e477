/*
 * Plain record of one call log entry: number, date, duration, an integer type code and a belonging
 * field, with no logic beyond getting and setting them.
 */
using System;

namespace U.Mobile
{
    /// <summary>
    /// 组合类
    /// </summary>
    public class CallInfo
    {
        /// <summary>
        /// 归属地
        /// </summary>
        private string belonging;
        private DateTime date;
        private long duration;
        private string number;
        private int type;
        /// <summary>
        /// 归属地
        /// </summary>
        public string Belonging
        {
            get { return belonging; }
            set { belonging = value; }
        }
        public DateTime Date
        {
            get { return date; }
            set { date = value; }
        }
        public long Duration
        {
            get { return duration; }
            set { duration = value; }
        }
        public string Number
        {
            get { return number; }
            set { number = value; }
        }
        public int Type
        {
            get { return type; }
            set { type = value; }
        }
    }
}
