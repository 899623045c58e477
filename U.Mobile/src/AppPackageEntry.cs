/*
 * Declares package-kind and framework-version enums; FrameworkVersion counts up by one from zero.
 */
using U.Download;

namespace U.Mobile
{
    public enum PackageType
    {
        iPA, PXL, Deb,UnKnown,
        Emuca, Original
    }

    public enum FrameworkVersion
    {
        Fx10 = 0,
        Fx11,
        Fx20,
        Fx30,
        Fx35
    }
}
