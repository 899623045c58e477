using System;

namespace U.MobileTool
{
    /// <summary>
    /// Property lists and device values of an iPhone.
    /// </summary>
    public class IphoneTool
    {
    }
}
