namespace U.MobileTool
{
    /// <summary>
    /// Where the phone installs apps (pm set-install-location): auto and Both let the phone choose,
    /// Memory and Phone are the internal memory, Sd is the SD card.
    /// </summary>
    public enum ApkLoc
    {
        auto,
        Memory,
        Phone,
        Sd,
        Both
    }

    /// <summary>
    /// The requests the helper app on the phone answers, each with a root/command_content XML reply.
    /// </summary>
    public enum CommandCodeEnum
    {
        Get_Mobile_Info,
        Get_Disk_Usage,
        Get_App_List,
        GetApplist,
        AppmgrAppPkgListAction,
        GetApkImages,
        GetContacts,
        GetContactsGroup,
        GetConacatIcon,
        Import_Contact
    }

    /// <summary>
    /// State of an app task or install. The install queue, the installers and the task list name the
    /// same states differently, so names of one meaning share one value.
    /// </summary>
    public enum InstallationState
    {
        等待下载 = 0,
        正在下载 = 1,
        Downloading = 1,
        已暂停 = 2,
        等待安装 = 3,
        Waitinginstalled = 3,
        importance = 3,
        ReadyStart = 3,
        Downloaded = 3,
        installing = 4,
        Installing = 4,
        Reinstalling = 4,
        Loaded = 4,
        Start = 4,
        DownLoad = 4,
        安装成功 = 5,
        Installed = 5,
        OK = 5,
        Success = 5,
        安装失败 = 6,
        InstallFailed = 6,
        No = 6,
        Failure = 6,
        无法安装 = 7,
        Export = 8
    }

    /// <summary>
    /// Transfer progress: size and countsize in bytes.
    /// </summary>
    public delegate void delegateSendAction(double size, double countsize);

    /// <summary>
    /// Progress of one downloaded file: its name, the bytes received and its length.
    /// </summary>
    public delegate void delegateDownloadEveryFile(string fileName, double size, double countsize);
}
