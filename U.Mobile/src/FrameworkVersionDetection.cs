using Microsoft.Win32;

namespace U.Mobile
{
    /// <summary>
    /// Tells which parts of the .NET Framework 3.0 setup are installed.
    /// </summary>
    public static class FrameworkVersionDetection
    {
        /// <summary>
        /// True when the setup recorded the library as installed (InstallSuccess = 1 under
        /// HKLM\Software\Microsoft\NET Framework Setup\NDP\v3.0\Setup\&lt;name&gt;).
        /// </summary>
        public static bool IsInstalled(WindowsFoundationLibrary library)
        {
            string[] names = { "Windows Communication Foundation", "Windows Presentation Foundation", "Windows Workflow Foundation", "Windows CardSpace" };
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"Software\Microsoft\NET Framework Setup\NDP\v3.0\Setup\" + names[(int)library]))
            {
                return key != null && 1.Equals(key.GetValue("InstallSuccess"));
            }
        }
    }
}
