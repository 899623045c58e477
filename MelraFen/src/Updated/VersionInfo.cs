namespace MelraFen.Updated
{
    /// <summary>
    /// One version of the program: the local version file holds one, the update server's list holds the rest.
    /// </summary>
    public class VersionInfo
    {
        /// <summary>
        /// Version id.
        /// </summary>
        public int VersionId { get; set; }

        /// <summary>
        /// Version name shown to the user.
        /// </summary>
        public string VersionName { get; set; }

        /// <summary>
        /// Ordinal of the version: a higher level is newer.
        /// </summary>
        public int VersionLeve { get; set; }

        /// <summary>
        /// The version's update package (zip), relative to the update server's address.
        /// </summary>
        public string VersionFile { get; set; }
    }
}
