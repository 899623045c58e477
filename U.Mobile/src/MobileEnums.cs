/*
 * Declares enums for device connection state, app operation status and step, app package state,
 * file-listing and device kinds, and the IInvokable interface for reaching events, properties and
 * methods by name. Several enums spell out their numbers. In the rest, numbers follow position, so
 * reordering their members changes the stored values.
 */
using System;

namespace U.Mobile
{
    /// <summary>
    /// Values are explicit and run without gaps from 0 to 17. A member added without a value takes
    /// the previous value plus one; placed after Offline it would get 10, the same as NotDrive.
    /// </summary>
    public enum ConnectionStateEnum
    {
        TemporaryDisconnection = 0,
        /// <summary>
        /// 需要解锁
        /// </summary>
        MobilePwd = 1,
        /// <summary>
        /// 未解锁
        /// </summary>
        MobileLock = 2,
        /// <summary>
        /// 没有装iTunes
        /// </summary>
        NotiTunes = 3,
        //无连接
        NotConnection = 4,
        //连接
        YesConnection = 5,
        //连接
        ReadyConnection = 6,
        /// <summary>
        /// 正在安装APK
        /// </summary>
        AreInstallingAPK = 7,
        /// <summary>
        /// 机型信息
        /// </summary>
        MobileInformation = 8,
        //断开连接
        Offline = 9,
        NotDrive = 10,
        ApkInstallationFailure = 11,
        /// <summary>
        /// 请检查手机是否有足够空间
        /// </summary>
        ConnectionFailure = 12,
        /// <summary>
        /// 设备连接正常，但无法连接互联网，USB调试未开启
        /// </summary>
        UsbDebugging = 13,
        /// <summary>
        ///  安卓机：请打开USB调试
        /// </summary>
        APPdetection = 14,
        UserCancel = 15,
        /// <summary>
        /// 管理员模式
        /// </summary>
        Admin = 16,
        IDFA = 17,
    }
    public enum AppOperationStatus
    {
        /// <summary>
        /// Explicit values 0 to 4, with Unknow last.
        /// </summary>
        Start = 0,
        Running = 1,
        Completed = 2,
        Failed = 3,
        Unknow = 4,
    }
    /// <summary>
    /// Explicit values 0 to 7, Restore last.
    /// </summary>
    public enum AppOperationStep
    {
        Transfer = 0,
        Install = 1,
        Archive = 2,
        RemoveArchive = 3,
        Uninstall = 4,
        Upgrade = 5,
        Unzip = 6,

        Restore = 7
    }
    /// <summary>
    /// Explicit values 0 to 6; CanUpdate and UpdateFail follow Ignore.
    /// </summary>
    public enum AppPakState
    {
        Normal = 0,
        Updateing = 1,
        Uninstalling = 2,
        Uninstalled = 3,
        Ignore = 4,

        CanUpdate = 5,
        UpdateFail = 6
    }

    public enum GetFileType
    {
        /// <summary>
        /// No explicit values, so Files is 0, Dirs 1 and All 2 by position.
        /// </summary>
        Files, Dirs, All
    }

    public enum MobileDeviceInfoEnum
    {
        System,
        Sd
    }
    public enum MobileFileType
    {
        Quick, Folder, File
    }
    /// <summary>
    /// Numbered by position: Android 0, Iphone 1, Ipad 2.
    /// </summary>
    public enum MobileTypeEnum
    {
        Android,
        Iphone,
        Ipad
    }

    public enum WindowsFoundationLibrary
    {
        WCF,
        WPF,
        WF,
        CardSpace
    }
    /// <summary>
    /// Events, properties and methods are named by strings, so a misspelled name shows up only at
    /// run time. The generic members carry the value or result type, while the plain Invoke returns
    /// object.
    /// </summary>
    public interface IInvokable
    {
        void AddHandler(string eventName, Delegate handler);
        T GetProperty<T>(string property);
        object Invoke(string method, params object[] parameters);
        T Invoke<T>(string method, params object[] parameters);
        void RemoveHandler(string eventName, Delegate handler);
        void SetProperty<T>(string property, T value);
    }
}
