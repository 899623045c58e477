/*
 * Parses a phone's device information reply into properties such as brand, model, battery level,
 * screen size and storage. The reply text goes to ReponseMobile, and ResponseData then walks the
 * children of root/command_content, matching each child by name. Each child is parsed in its own
 * try block, so a bad value is logged and skipped without stopping the rest. Storage totals become
 * MobileDeviceInfo entries in DeviceSdList, and the matching available size nodes fill in the
 * entry that the preceding total added.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using Microsoft.VisualBasic;

namespace U.Mobile
{
    /// <summary>
    /// 手机信息基类
    /// </summary>
    public class ReponseBaseMobile : ReponseMobile
    {
        /// <summary>
        /// Only hands the reply text to ReponseMobile; parsing happens when ResponseData is called
        /// and reads the doc field from that base class.
        /// </summary>
        public ReponseBaseMobile(string str)
            : base(str)
        {
        }

        private string miei;

        /// <summary>
        /// 手机序列号
        /// </summary>
        public string Miei
        {
            get { return miei; }
            set { miei = value; }
        }

        #region IResponse 成员

        private string ver;
        /// <summary>
        /// 手机平台类型
        /// </summary>
        public string Ver
        {
            get { return ver; }
            set { ver = value; }
        }

        private string model;
        /// <summary>
        /// 手机型号
        /// </summary>
        public string Model
        {
            get { return model; }
            set { model = value; }
        }

        private string number;
        /// <summary>
        /// 手机号
        /// </summary>
        public string Number
        {
            get { return number; }
            set { number = value; }
        }

        private string version;
        /// <summary>
        /// 手机的系统号版本
        /// </summary>
        public string Version
        {
            get { return version; }
            set { version = value; }
        }

        private int versionnumber;
        /// <summary>
        /// 手机的系统号版本数字
        /// </summary>
        public int Versionnumber
        {
            get { return versionnumber; }
            set { versionnumber = value; }
        }

        public string contact;
        /// <summary>
        /// 手机联系人
        /// </summary>
        public string Contact
        {
            // Always returns an empty string and does not read the public contact field.
            get { return string.Empty; }
        }

        private string brand;
        /// <summary>
        /// 手机品牌
        /// </summary>
        public string Brand
        {
            get { return brand; }
            set { brand = value; }
        }

        private bool isCard;
        /// <summary>
        /// SD卡是否存在
        /// </summary>
        public bool IsCard
        {
            get { return isCard; }
            set { isCard = value; }
        }

        /// <summary>
        /// Parsed from the rawlevel node with any percent sign removed, so "85%" becomes 85.
        /// </summary>
        private int rawlevel;
        /// <summary>
        /// 手机电量
        /// </summary>
        public int Rawlevel
        {
            get { return rawlevel; }
            set { rawlevel = value; }
        }
        private bool isWifi;
        /// <summary>
        /// 是否支持wifi
        /// </summary>
        public bool IsWifi
        {
            get { return isWifi; }
            set { isWifi = value; }
        }
        /// <summary>
        /// Starts empty and is only appended to, so each ResponseData call adds its storage entries
        /// after any already present.
        /// </summary>
        private List<MobileDeviceInfo> deviceSdList = new List<MobileDeviceInfo>();
        /// <summary>
        /// SD卡列表
        /// </summary>
        public List<MobileDeviceInfo> DeviceSdList
        {
            get { return deviceSdList; }
            set { deviceSdList = value; }
        }


        private int resolutionW;
        /// <summary>
        /// 手机分辨率
        /// </summary>
        public int ResolutionW
        {
            get { return resolutionW; }
            set { resolutionW = value; }
        }

        private int resolutionH;
        /// <summary>
        /// 手机分辨率
        /// </summary>
        public int ResolutionH
        {
            get { return resolutionH; }
            set { resolutionH = value; }
        }
        private string mac;
        /// <summary>
        /// mac地址
        /// </summary>
        public string Mac
        {
            get { return mac; }
            set { mac = value; }
        }
        private string imsi;
        /// <summary>
        /// imsi
        /// </summary>
        public string Imsi
        {
            get { return imsi; }
            set { imsi = value; }
        }
        private string baseband;
        /// <summary>
        /// baseBand 基带版本
        /// </summary>
        public string Baseband
        {
            get { return baseband; }
            set { baseband = value; }
        }
        private string kernel;
        /// <summary>
        /// Kernel内核信息
        /// </summary>
        public string Kernel
        {
            get { return kernel; }
            set { kernel = value; }
        }

        private string sdpath;
        /// <summary>
        /// sd存储路径
        /// </summary>
        public string Sdpath
        {
            get { return sdpath; }
            set { sdpath = value; }
        }
        #endregion

        /// <summary>
        /// 解析
        /// </summary>
        public override void ResponseData()
        {

            // If the reply lacks this node, xn is null and the foreach throws before any per-node
            // try is reached.
            XmlNode xn = doc.SelectSingleNode("root/command_content");
            foreach (XmlNode xm in xn)
            {
                try
                {
                    if (xm.Name == "phone_number")
                    {
                        Number = xm.InnerText.ToString();
                    }
                    else if (xm.Name == "phone_brand")
                    {
                        Brand = xm.InnerText.ToString();
                    }
                    else if (xm.Name == "phone_model")
                    {
                        Model = xm.InnerText.ToString();
                    }
                    else if (xm.Name == "imei")
                    {
                        Miei = xm.InnerText.ToString();

                    }
                    else if (xm.Name == "imsi")
                    {
                        Imsi = xm.InnerText.ToString();
                    }
                    else if (xm.Name == "baseband")
                    {
                        Baseband = xm.InnerText.ToString();
                    }
                    else if (xm.Name == "kernel")
                    {
                        Kernel = xm.InnerText.ToString();
                    }
                    else if (xm.Name == "has_sdcard")
                    {
                        // Boolean.Parse accepts "true" or "false" in any letter case. Other text
                        // throws, is logged by the catch below, and IsCard keeps its previous
                        // value.
                        IsCard = Boolean.Parse(xm.InnerText.ToString());
                    }
                    else if (xm.Name == "android_version")
                    {
                        Version = xm.InnerText.ToString();
                    }
                    else if (xm.Name == "android_sdk_version")
                    {
                        // A non-integer value is logged and skipped, leaving Versionnumber at its
                        // previous value.
                        Versionnumber = int.Parse(xm.InnerText.ToString());
                    }
                    else if (xm.Name == "rawlevel")
                    {
                        Rawlevel = int.Parse(xm.InnerText.ToString().Replace("%", ""));
                    }
                    else if (xm.Name == "total_phone_mem")
                    {
                        // A total of "0" adds no entry, so the device gets no phone memory row.
                        if (xm.InnerText != "0")
                        {
                            MobileDeviceInfo device = new MobileDeviceInfo();
                            device.FSTotalBytes = Double.Parse(xm.InnerText.ToString());
                            DeviceSdList.Add(device);
                        }
                    }
                    else if (xm.Name == "available_phone_mem")
                    {

                        // Writes into the first list entry, the one total_phone_mem added when it
                        // came first. With an empty list the index throws and the catch logs it.
                        DeviceSdList[0].FSFreeBytes = Double.Parse(xm.InnerText.ToString());
                        DeviceSdList[0].DeviceType = MobileDeviceInfoEnum.System;
                    }
                    else if (xm.Name == "sdpath")
                    {
                        this.Sdpath = xm.InnerText;
                    }
                    else if (xm.Name == "total_sd_mem")
                    {
                        // "0" or "N/A" means no usable SD card, and no entry is added.
                        if (xm.InnerText != "0" && xm.InnerText.ToString() != "N/A")
                        {
                            MobileDeviceInfo device = new MobileDeviceInfo();
                            device.FSTotalBytes = Double.Parse(xm.InnerText.ToString());
                            DeviceSdList.Add(device);

                        }
                    }
                    else if (xm.Name == "available_sd_mem")
                    {
                        if (xm.InnerText != "0" && xm.InnerText.ToString() != "N/A")
                        {
                            // The SD card is the last entry, the one total_sd_mem added, whether
                            // or not phone memory was added before it.
                            DeviceSdList[DeviceSdList.Count - 1].FSFreeBytes = Double.Parse(xm.InnerText.ToString());
                            DeviceSdList[DeviceSdList.Count - 1].DeviceType = MobileDeviceInfoEnum.Sd;
                        }
                    }
                    else if (xm.Name == "mac")
                    {
                        // A real MAC address also sets IsWifi; "N/A" clears it and stores "未知" as
                        // the displayed address.
                        if (xm.InnerText != "N/A")
                        {
                            this.IsWifi = true;
                            Mac = xm.InnerText;
                        }
                        else
                        {
                            this.IsWifi = false;
                            Mac = "未知";
                        }

                    }
                    else if (xm.Name == "screen_width")
                    {
                        // Screen sizes use int.Parse, so text that is not an integer is logged and
                        // leaves the old value.
                        ResolutionW = int.Parse(xm.InnerText);
                    }
                    else if (xm.Name == "screen_height")
                    {
                        ResolutionH = int.Parse(xm.InnerText);
                    }
                    else if (xm.Name == "sys_version")
                    {
                        // sys_version fills Ver, separate from the Android version string stored
                        // in Version.
                        Ver = xm.InnerText;
                    }
                }
                catch (SystemException ee)
                {
                    LoggerService.ULogger.Debug("获取手机信息出错" + ee.Message);
                }
            }
        }
    }
}
