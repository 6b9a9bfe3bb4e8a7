/*
 * Converts text to and from Base64 of its UTF-8 bytes; Decode reverses Encode and throws on input
 * that isn't Base64.
 */
using System;
using System.Text;

namespace HotelBookingEngine
{
    public static class EncryptDecryptData
    {
        public static string Encode(string text)
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(text));
        }

        public static string Decode(string text)
        {
            return Encoding.UTF8.GetString(Convert.FromBase64String(text));
        }
    }
}
