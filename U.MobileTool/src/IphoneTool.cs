using System;
using System.Collections.Generic;
using System.Linq;

namespace U.MobileTool
{
    /// <summary>
    /// Property lists and device values of an iPhone.
    /// </summary>
    public class IphoneTool
    {
        /// <summary>
        /// Reads a binary or XML property list file: dictionaries as Dictionary&lt;object, object&gt;,
        /// arrays as object[], integers as long; null when the file is no property list.
        /// </summary>
        public object ManagedPropertyListFromXMLData(string plistFilePath)
        {
            try
            {
                return DeviceObject(Claunia.PropertyList.PropertyListParser.Parse(plistFilePath));
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// The UDID of a device handle.
        /// </summary>
        public string GetSerialNumber(IntPtr device)
        {
            IntPtr udid = IphoneApi.AMDeviceCopyDeviceIdentifier(device);
            string serial = ManagedTypeFromCFType(ref udid) as string;
            IphoneApi.CFRelease(udid);
            return serial;
        }

        /// <summary>
        /// A new CF object holding the value (dictionaries, lists, strings, numbers, booleans,
        /// byte arrays, dates), for the caller to release; Zero for null.
        /// </summary>
        public IntPtr CFTypeFromManagedType(object value)
        {
            if (value == null)
            {
                return IntPtr.Zero;
            }
            byte[] xml = System.Text.Encoding.UTF8.GetBytes(PlistObject(value).ToXmlPropertyList());
            IntPtr data = IphoneApi.CFDataCreate(IntPtr.Zero, xml, xml.Length);
            IntPtr cf = IphoneApi.CFPropertyListCreateFromXMLData(IntPtr.Zero, data, 0, IntPtr.Zero);
            IphoneApi.CFRelease(data);
            return cf;
        }

        /// <summary>
        /// The managed copy of a CF object, which stays the caller's to release: dictionaries as
        /// Dictionary&lt;object, object&gt;, arrays as object[], integers as long, data as byte[].
        /// </summary>
        public object ManagedTypeFromCFType(ref IntPtr cf)
        {
            if (cf == IntPtr.Zero)
            {
                return null;
            }
            IntPtr data = IphoneApi.CFPropertyListCreateXMLData(IntPtr.Zero, cf);
            byte[] xml = new byte[IphoneApi.CFDataGetLength(data)];
            IphoneApi.CFDataGetBytes(data, new IphoneApi.CFRange { location = 0, length = xml.Length }, xml);
            IphoneApi.CFRelease(data);
            return DeviceObject(Claunia.PropertyList.PropertyListParser.Parse(xml));
        }

        /// <summary>
        /// A CFURL of a local file, for the caller to release.
        /// </summary>
        public IntPtr CFURLFromManagedURL(string path)
        {
            IntPtr cfPath = CFTypeFromManagedType(path);
            IntPtr url = IphoneApi.CFURLCreateWithFileSystemPath(IntPtr.Zero, cfPath, 2, false);
            IphoneApi.CFRelease(cfPath);
            return url;
        }

        /// <summary>
        /// Opens the AirTrafficHost (media sync) connection of a device for a library; Zero when it fails.
        /// </summary>
        public IntPtr CreateWithLibrary(string libraryId, string deviceId)
        {
            IntPtr library = CFTypeFromManagedType(libraryId);
            IntPtr udid = CFTypeFromManagedType(deviceId);
            IntPtr connection = IphoneApi.ATHostConnectionCreateWithLibrary(library, udid, IntPtr.Zero);
            IphoneApi.CFRelease(library);
            IphoneApi.CFRelease(udid);
            return connection;
        }

        /// <summary>
        /// The value as a binary property list.
        /// </summary>
        public byte[] GetBinaryFormatPropertyListBytes(object plist)
        {
            return Claunia.PropertyList.BinaryPropertyListWriter.WriteToArray(PlistObject(plist));
        }

        /// <summary>
        /// Writes the signature (.cig) of a sync metadata plist for the Grappa session.
        /// </summary>
        public void CreateCigPlist(uint grappaSessionId, string plistPath, string cigPath)
        {
            System.IO.File.WriteAllBytes(cigPath, IphoneApi.CreateCig(grappaSessionId, System.IO.File.ReadAllBytes(plistPath)));
        }

        private static Claunia.PropertyList.NSObject PlistObject(object value)
        {
            System.Collections.IDictionary dict = value as System.Collections.IDictionary;
            if (dict != null)
            {
                Claunia.PropertyList.NSDictionary result = new Claunia.PropertyList.NSDictionary();
                foreach (System.Collections.DictionaryEntry item in dict)
                {
                    if (item.Value != null)
                    {
                        result.Add(item.Key.ToString(), PlistObject(item.Value));
                    }
                }
                return result;
            }
            if (value is string || value is byte[] || value is bool || value is DateTime)
            {
                return Claunia.PropertyList.NSObject.Wrap(value);
            }
            if (value is System.Collections.IEnumerable)
            {
                Claunia.PropertyList.NSArray array = new Claunia.PropertyList.NSArray();
                foreach (object item in (System.Collections.IEnumerable)value)
                {
                    if (item != null)
                    {
                        array.Add(PlistObject(item));
                    }
                }
                return array;
            }
            if (value is double || value is float)
            {
                return new Claunia.PropertyList.NSNumber(Convert.ToDouble(value));
            }
            return new Claunia.PropertyList.NSNumber(Convert.ToInt64(value));
        }

        private static object DeviceObject(Claunia.PropertyList.NSObject obj)
        {
            Claunia.PropertyList.NSNumber number = obj as Claunia.PropertyList.NSNumber;
            if (number != null && number.isInteger())
            {
                return number.ToLong();
            }
            if (obj is Claunia.PropertyList.NSDictionary dict)
            {
                Dictionary<object, object> result = new Dictionary<object, object>();
                foreach (KeyValuePair<string, Claunia.PropertyList.NSObject> item in dict)
                {
                    result[item.Key] = DeviceObject(item.Value);
                }
                return result;
            }
            if (obj is Claunia.PropertyList.NSArray array)
            {
                return array.Select(DeviceObject).ToArray();
            }
            return obj.ToObject();
        }
    }
}
