/*
 * Coordinates a data transfer between two devices through a MobileProvider. LoadMobile1 and
 * LoadMobile2 each store their device. If the device is not ready, they ask the provider to
 * connect it, record in State which side is pending, and return false. They return true only for a
 * device that is already connected and has IsData set. So false means a connection was started,
 * not that it failed.
 */
namespace U.Mobile
{
      /// <summary>
      /// 转移状态
      /// </summary>
      public enum DataDerivedImportState
      {
          LoadMobile1,
          LoadMobile2,

          CompletionLoadMobile1,
          CompletionLoadMobile2,
          Start,
      }

      /// <summary>
      /// 数据转移对象
      /// </summary>
    public class DataDerivedImport
    {


        MobileProvider provider;
        //构造函数
        public DataDerivedImport(MobileProvider _provider)
        {
            provider = _provider;
        }
        private DataDerivedImportState state;
        /// <summary>
        /// 状态
        /// </summary>
        public DataDerivedImportState State
        {
            get { return state; }
            set { state = value; }
        }
        /// <summary>
        /// 第一个设备
        /// </summary>
        public Mobile mobile1;
        /// <summary>
        /// 第二个设备
        /// </summary>
        public Mobile mobile2;


        /// <summary>
        /// Returns true only when the device is connected and IsData is set. Otherwise it starts a
        /// connection through the provider and sets State to LoadMobile1. mobile1 is assigned
        /// before the checks, so it holds the device even when false is returned.
        /// </summary>
        public bool LoadMobile1(Mobile _mobile)
        {
            mobile1 = _mobile;
            if (_mobile.ConnectionState == ConnectionStateEnum.NotConnection)
            {
                 provider.Connection(_mobile);
                 state = DataDerivedImportState.LoadMobile1;
            
                 
            
            
            
            
                return false;
            }
            else
            {
                if (_mobile.IsData)
                {
                    return true;

                }
                else
                {
                    provider.Connection(_mobile);
                    state = DataDerivedImportState.LoadMobile1;
                    return false;
                }
            }

        }


        /// <summary>
        /// Works like LoadMobile1 for the second device, but sets State to LoadMobile2 when a
        /// connection has to be started.
        /// </summary>
        public bool LoadMobile2(Mobile _mobile)
        {
            mobile2 = _mobile;

            if (_mobile.ConnectionState == ConnectionStateEnum.NotConnection)
            {
                provider.Connection(_mobile);


                state = DataDerivedImportState.LoadMobile2;
                return false;
            }
            else
            {
                if (_mobile.IsData)
                {
                    return true;

                }
                else
                {
                    provider.Connection(_mobile);
                    state = DataDerivedImportState.LoadMobile2;
                    return false;
                }
             
            }

        }
    }
}
