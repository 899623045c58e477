using System;

namespace U.Tool
{
    /// <summary>
    /// Turns bytes into base64 text.
    /// </summary>
    public class Base64Encoder
    {
        public string GetEncoded(byte[] data)
        {
            return Convert.ToBase64String(data);
        }
    }

    /// <summary>
    /// Turns base64 text back into bytes.
    /// </summary>
    public class Base64Decoder
    {
        public byte[] GetDecoded(string text)
        {
            return Convert.FromBase64String(text);
        }
    }
}
