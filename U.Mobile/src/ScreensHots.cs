using System.Drawing;

namespace U.Mobile
{
    /// <summary>
    /// Takes screenshots of one phone.
    /// </summary>
    public abstract class ScreensHots
    {
        protected Mobile mobile;

        public ScreensHots(Mobile _mobile)
        {
            mobile = _mobile;
        }

        /// <summary>
        /// The phone's screen now, or null when it cannot be taken.
        /// </summary>
        public abstract Image ScreensHotsImage();

        /// <summary>
        /// Called when the phone is disconnected; nothing is held between screenshots here.
        /// </summary>
        public virtual void Closed()
        {
        }
    }
}
