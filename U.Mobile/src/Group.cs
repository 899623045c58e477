using System.Collections.Generic;

namespace U.Mobile
{
    /// <summary>
    /// 定义群组类
    /// </summary>
    public class Group
    {
        /// <summary>
        /// 群组外部标识
        /// </summary>
        private string _externalIdentifier;

        /// <summary>
        /// 群组ID
        /// </summary>
        private int _id;

        /// <summary>
        /// 群组名称
        /// </summary>
        private string _name;

        /// <summary>
        /// 群组所属分店的ID
        /// </summary>
        private int _storeId;

        /// <summary>
        /// 子群组
        /// </summary>
        private List<Group> _subgroups = new List<Group>();

        /// <summary>
        /// 群组外部标识
        /// </summary>
        /// <value></value>
        public string ExternalIdentifier
        {
            get { return _externalIdentifier; }
            set { _externalIdentifier = value; }
        }

        /// <summary>
        /// 群组ID
        /// </summary>
        /// <value></value>
        public int Id
        {
            get { return _id; }
            set { _id = value; }
        }

        /// <summary>
        /// 群组名称
        /// </summary>
        /// <value></value>
        public string Name
        {
            get { return _name; }
            set { _name = value; }
        }

        /// <summary>
        /// 群组所属分店的ID
        /// </summary>
        /// <remarks>
        /// 群组可以脱离分店存在。
        /// </remarks>
        /// <value></value>
        public int StoreId
        {
            get { return _storeId; }
            set { _storeId = value; }
        }

        /// <summary>
        /// 子群组
        /// </summary>
        public List<Group> Subgroups
        {
            // Setter swaps the whole list; null is not guarded.
            get { return _subgroups; }
            set { _subgroups = value; }
        }
    }
}
