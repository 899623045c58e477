/*
 * Takes one screenshot from a connected iPhone and returns it as an Image, or null on any failure.
 * The method opens the screenshot channel through StartScreenshot, sends a message list naming
 * DLMessageProcessMessage with a ScreenShotRequest dictionary, reads the reply and decodes its
 * ScreenShotData bytes. Enter and Leave on the instance's coordinator bracket the whole exchange.
 * When the send fails or no reply arrives, the socket is closed and ScreenshotInt is reset to 0.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using U.MobileTool;
using U.Thread;
using U.LoggerService;
using Microsoft.VisualBasic.CompilerServices;

namespace U.Mobile
{
    public class IphoneScreensHots : ScreensHots
    {
        private AsyncConrdinator async = new AsyncConrdinator();

        public IphoneScreensHots(Mobile _mobile) : base(_mobile)
        {
        }

        public override Image ScreensHotsImage()
        {
            IphoneMobile phone = null;
            if (this.mobile is IphoneMobile)
            {
                phone = this.mobile as IphoneMobile;
            }
            this.async.Enter();
            Image image = null;
            if (!phone.StartScreenshot())
            {
                this.async.Leave();
                return image;
            }
            Dictionary<object, object> dict = new Dictionary<object, object>();
            dict.Add("MessageType", "ScreenShotRequest");
            List<object> list = new List<object>();
            list.Add("DLMessageProcessMessage");
            list.Add(dict);
            if (!phone.send_message_managed(phone.ScreenshotInt, list))
            {
                IphoneApi.closesocket(phone.ScreenshotInt);
                phone.ScreenshotInt = 0;
                this.async.Leave();
                return image;
            }
            object response = phone.receive_message(phone.ScreenshotInt);
            try
            {
                if (response != null)
                {
                    // Late binding reads element 1 of the reply, then that element's
                    // ScreenShotData item; a reply of another shape, or bytes that are not an
                    // image, throws into the catch below and leaves image null.
                    byte[] buffer = (byte[]) NewLateBinding.LateGet(NewLateBinding.LateIndexGet(response, new object[] { 1 }, null), null, "Item", new object[] { "ScreenShotData" }, null, null, null);
                    MemoryStream stream = new MemoryStream(buffer);
                    image = Image.FromStream(stream);
                }
                else
                {
                    IphoneApi.closesocket(phone.ScreenshotInt);
                    phone.ScreenshotInt = 0;
                }
            }
            catch (Exception e)
            {
                ULogger.Debug(string.Format("截图出现错误" + e.Message, new object[0]));
            }
            this.async.Leave();
            return image;
        }
    }
}
