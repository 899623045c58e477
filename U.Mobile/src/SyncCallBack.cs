/*
 * Declares internal callback delegates for asset-send progress and for sync status, and public
 * enums for the sync result and for the SyncStatus values that SyncCallBack receives.
 */
namespace U.Mobile
{
    internal delegate void SendAssetProgressCallBack(SendAssetProgressArgs args);
    internal delegate void SyncCallBack(SyncStatus status);

    /// <summary>
    /// Only Successed is 0, so any nonzero value is one of the six other results, numbered 1 to 6.
    /// </summary>
    public enum SyncResult
    {
        Successed = 0, Failed = 1,
        NotInstalliTunes = 2,
        SimpleiTunesNotSuppot = 3,
        iTunesVersionTooOld = 4,
        iTunesVersionTooNew = 5,
        UnknowiTunesVersion = 6,
    }

    /// <summary>
    /// Values run 0 to 10 in the order written.
    /// </summary>
    public enum SyncStatus
    {
        UnStarted = 0,
        Initialized = 1,
        Disposed = 2,
        ConnectionInvalid = 3,
        SyncAllowed = 4,
        ReadyForSync = 5,
        RequestingFiles = 6,
        TransferringFiles = 7,
        SyncFailed = 8,
        SyncFinished = 9,
        FileError = 10,
    }
    
}
