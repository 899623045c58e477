using U.Program;

namespace U.Mobile
{
    /// <summary>
    /// Same members and values as Nt.Mobile.MemberType, but a distinct type, so convert between
    /// them by value.
    /// </summary>
    public enum MemberType
    {
        /// <summary>
        /// 联系人
        /// </summary>
        Person = 0,
        /// <summary>
        /// 组
        /// </summary>
        Group = 1
    }
}
