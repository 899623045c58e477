using System.Drawing;
using U.MobileTool;

namespace U.Mobile
{
    /// <summary>
    /// Screenshots of an Android phone, taken by adb screencap.
    /// </summary>
    public class AndriodScreensHots : ScreensHots
    {
        public AndriodScreensHots(Mobile _mobile) : base(_mobile)
        {
        }

        public override Image ScreensHotsImage()
        {
            return AndriodTool.Instance().screencap(mobile.Formingmobile);
        }
    }
}
