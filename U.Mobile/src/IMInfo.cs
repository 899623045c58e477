/*
 * Holds one instant-messaging entry as plain get/set properties: the IM data string, an integer
 * type used on Android and a string type used on iOS, with no checks or conversion between them.
 */
#region using


#endregion

namespace U.Mobile
{
    public class IMInfo
    {
        #region Variables

        //IM号
        string imData;
        //Android上存储
        int imType;
        //Ios上对应的IM
        string iosimType;

        #endregion

        #region Properties

        public string ImData
        {
            get { return imData; }
            set { imData = value; }
        }

        public int ImType
        {
            get { return imType; }
            set { imType = value; }
        }

        public string IosImType
        {
            get { return iosimType; }
            set { iosimType = value; }
        }

        #endregion
    }
}
