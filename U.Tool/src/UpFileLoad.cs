using System;

namespace U.Tool
{
    /// <summary>
    /// Names for files uploaded to a phone.
    /// </summary>
    public static class UpFileLoad
    {
        /// <summary>
        /// A new unique file name (no folder) with the extension, which includes its dot.
        /// </summary>
        public static string GenerateFilename(string extension)
        {
            return DateTime.Now.ToString("yyyyMMddHHmmss") + Guid.NewGuid().ToString("N").Substring(0, 8) + extension;
        }
    }
}
