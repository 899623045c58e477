namespace U.UsbHelp
{
    /// <summary>
    /// Values 0 to 5 are stable integers; reorder none without checking stored or compared numbers.
    /// </summary>
    public  enum DeviceInstallationEnum
    {
        Uninstalled=0,//未安装
        Systemisinstalled=1,//装有系统
        SystemInstallationFailure = 2,//系统安装失败
        InstallationFailure = 3,//安装失败
        Isinstalled =4,//已安装
        InstallationSuccess = 5//安装成功
    }
}
