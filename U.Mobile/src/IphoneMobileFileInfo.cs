/*
 * Subclass of MobileFileInfo that adds and overrides nothing.
 */
namespace U.Mobile
{
   public class IphoneMobileFileInfo: MobileFileInfo
    {

    }
}
