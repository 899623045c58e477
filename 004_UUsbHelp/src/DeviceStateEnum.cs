namespace U.UsbHelp
{
   /// <summary>
   /// Numeric values 0 to 4 may be stored or compared, so keep them fixed.
   /// </summary>
   public enum DeviceStateEnum
    {
        NotInstallation=0,//未安装
        Installation=1,//装有系统
        InstallationErr=2,//系统安装失败
        Err=3,//安装失败
        iTunes  =4
    }
}
