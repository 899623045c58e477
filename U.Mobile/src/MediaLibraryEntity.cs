/*
 * Two small value holders: MultiValueEntry is one key/value pair tied to a parent record by
 * ParentId and looked up by Key through MultiValue.GetEntry, and UrlInfo pairs a web address with
 * a numeric type.
 */
using U.Tool;

namespace U.Mobile
{
    public class MultiValueEntry
    {
        private string _key;
        /// <summary>
        /// Id of the owning record; nothing here checks that such a record exists.
        /// </summary>
        private int _parentId;
        private string _value;

        public string Key
        {
            get
            {
                return this._key;
            }
            set
            {
                this._key = value;
            }
        }

        public int ParentId
        {
            get
            {
                return this._parentId;
            }
            set
            {
                this._parentId = value;
            }
        }

        public string Value
        {
            get
            {
                return this._value;
            }
            set
            {
                this._value = value;
            }
        }
    }

    public class UrlInfo
    {
        private string url;

        private int urlType;

        public string Url
        {
            get
            {
                return this.url;
            }
            set
            {
                this.url = value;
            }
        }

        /// <summary>
        /// Exposes the urlType field under the name UrType; the number has no mapping in this
        /// class.
        /// </summary>
        public int UrType
        {
            get
            {
                return this.urlType;
            }
            set
            {
                this.urlType = value;
            }
        }
    }
}
