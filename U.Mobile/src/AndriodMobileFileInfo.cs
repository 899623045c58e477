/*
 * Adds no members to MobileFileInfo; its constructor only calls the base.
 */
namespace U.Mobile
{
   public  class AndriodMobileFileInfo:MobileFileInfo
    {
       public AndriodMobileFileInfo()
           : base()
       {

       }
    }
}
