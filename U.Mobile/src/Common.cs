/*
 * Declares enums for data classes, sync types, asset types, multi-valued contact fields and a
 * record change state, each member given an explicit number.
 */
using System;

namespace U.Mobile
{
    /// <summary>
    /// Because of [Flags], members combine by bitwise OR, and each value is a single bit listed out
    /// of numeric order; for example Media | Photo is 1 | 0x40 = 0x41.
    /// </summary>
    [Flags]
    public enum DataClass
    {
        Media = 1,
        Ringtone = 2,
        VoiceMemo = 4,
        Book = 8,
        Photo = 0x40,
        Keybag = 0x20,
        Application = 0x10,
        None = 0x100,
        Data = 0x80
    }
    /// <summary>
    /// Members named like those in DataClass carry different bits here, such as Photo 2 against
    /// 0x40 and Book 0x20 against 8, so converting between the two enums needs a per-member map
    /// rather than a cast.
    /// </summary>
    public enum ATHostSyncType : int
    {
        Keybag = 1,
        Media = 4,
        Photo = 2,
        Book = 0x20,
        VoiceMemo = 0x10,
        Ringtone = 8,
        Data = 0x40,
        None = 0x200,
    }
    /// <summary>
    /// Each value is a distinct power of two from 1 up to 0x200, though the enum has no [Flags]
    /// attribute.
    /// </summary>
    public enum AssetType : int
    {
        None = 0x200,
        Audiobook = 1,
        MusicVideo = 8,
        TVEpisode = 0x10,
        Movie = 2,
        Music = 4,
        Podcast = 0x20,
        VideoPodcast = 0x40,
        iTunesU = 0x80,
        iTunesUVideo = 0x100,
    }

    /// <summary>
    /// The values are sparse (3, 4, 5, 12, 13, 22, 23), so they are fixed codes and not positions
    /// that could index an array.
    /// </summary>
    public enum MultiValueProperty
    {
        Phone = 3, 
        Anniversary = 12,
        Email = 4, 
        Address = 5, 
        Url = 22,
        IM = 13, 
        RelatedNames = 23
    }

    public enum ChangeState
    {
        /// <summary>未更改</summary>
        UnChanged = 0,
        /// <summary>创建，新增加的未保存到SharpAdoFrame的数据</summary>
        Create = 1,
        /// <summary>已添加，保存到数据库的</summary>
        Add = 2,
        /// <summary>已修改，保存到数据库，并且修过字段</summary>
        Modify = 3,
        /// <summary>已删除，保存到数据库</summary>
        Delete = 4
    }
}
