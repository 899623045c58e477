/*
 * Defines two exception types for device and service conditions, and AddressBookInfo, a plain
 * holder for one postal address. The exceptions add nothing beyond Exception: each offers a
 * message-only constructor and one that wraps an inner exception, keeping the original cause
 * reachable through InnerException. AddressBookInfo stores street, province, city and postal code
 * as strings, plus two separate numeric type codes and an iOS type string. The class does not
 * relate the three type fields to each other.
 */
using System;

namespace U.Mobile
{
    /// <summary>
    /// 在设备未连接的时候出异常
    /// </summary>
    public class DeviceNotConnected : Exception
    {
        public DeviceNotConnected(string message)
            : base(message)
        {
        }

        /// <summary>
        /// Use this form when rethrowing from a lower-level failure so that failure and its stack
        /// trace stay in InnerException.
        /// </summary>
        public DeviceNotConnected(string message, Exception inner)
            : base(message, inner)
        {
        }
    }


    /// <summary>
    /// 服务未开启的时候出异常
    /// </summary>
    public class StartServiceException : Exception
    {
        public StartServiceException(string message): base(message)
        {
        }

        public StartServiceException(string message, Exception inner): base(message, inner)
        {
            
        }
    }


    public class AddressBookInfo
    {
        private string street;

        private string provinces;

        private string city;

        private string zipCode;

        /// <summary>
        /// General address category; reads 0 until set and has no mapping here.
        /// </summary>
        private int addressType;

        /// <summary>
        /// Kept apart from addressType, so the two codes can differ; nothing keeps them in step.
        /// </summary>
        private int iosaddressType;

        /// <summary>
        /// Text form of the iOS type, independent of both numeric codes.
        /// </summary>
        private string iostype;

        //街道
        public string Street
        {
            get
            {
                return this.street;
            }
            set
            {
                this.street = value;
            }
        }

        //州
        public string Provinces
        {
            get
            {
                return this.provinces;
            }
            set
            {
                this.provinces = value;
            }
        }
        //城市
        public string City
        {
            get
            {
                return this.city;
            }
            set
            {
                this.city = value;
            }
        }
        //邮编
        public string ZipCode
        {
            get
            {
                return this.zipCode;
            }
            set
            {
                this.zipCode = value;
            }
        }
        //地址类型
        public int AddressType
        {
            get
            {
                return this.addressType;
            }
            set
            {
                this.addressType = value;
            }
        }
        //ios地址类型
        public int IosAddressType
        {
            get
            {
                return this.iosaddressType;
            }
            set
            {
                this.iosaddressType = value;
            }
        }

        public string IosType
        {
            get
            {
                return this.iostype;
            }
            set
            {
                this.iostype = value;
            }
        }

    }
}
