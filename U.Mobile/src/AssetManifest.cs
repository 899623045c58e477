/*
 * Holds one asset's identifier, source path and local path, and ToString formats all three for
 * display.
 */
namespace U.Mobile
{
    public class AssetManifest
    {   
        public string AssetPath;
        public string LocalPath;
        public string AssetID;
        public override string ToString()
        {
            return string.Format("AssetID:{0} AssetPath:{1} LocalPath:{2}", AssetID, AssetPath, LocalPath);
        }
    }
}
