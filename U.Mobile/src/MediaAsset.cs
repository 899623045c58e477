/*
 * Adds a local path for the asset's artwork to the manifest fields, stored in a plain backing
 * field.
 */
namespace U.Mobile
{
    public class MediaAsset : AssetManifest
    {
        private string artworkLocalPath;

        public string ArtworkLocalPath
        {
            get
            {
                return artworkLocalPath;
            }
            set
            {
                artworkLocalPath = value;
            }
        }
    }
}
