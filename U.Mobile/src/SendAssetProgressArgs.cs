/*
 * Holds a double progress value and a boolean cancel flag, both publicly settable; Cancel starts
 * false.
 */
namespace U.Mobile
{
    class SendAssetProgressArgs
    {
        #region Properties

        /// <summary>
        /// 获取或设置资产进度
        /// </summary>
        public double AssetProgress { get; set; }

        /// <summary>
        /// 用户是否想取消传送
        /// </summary>
        public bool Cancel { get; set; }

        #endregion
    }
}
