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
        iTunes  =4,
        Yes = 5,//驱动已安装
        NotInstalled = NotInstallation,//未安装驱动
        Installing = 7,//正在安装
        Unknown = 8//设备不在
    }
}
