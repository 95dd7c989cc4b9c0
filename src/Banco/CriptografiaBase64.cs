/*
 * Converts text to and from Base64: Crip and DeCrip are a matched pair over ASCII bytes, while
 * Base64Encode works over UTF-8.
 */
using System;
using System.Text;

namespace wsCaixa.Banco
{
    public static class CriptografiaBase64
    {
        public static string Crip(string st_Original)  //String em Base64
        {
            // ASCII turns each non-ASCII character into '?', so DeCrip cannot restore it.
            byte[] b = System.Text.Encoding.ASCII.GetBytes(st_Original);
            return Convert.ToBase64String(b);
        }

        public static string DeCrip(string st_Original)  //Base64 em String
        {
            // Throws FormatException when the input is not valid Base64.
            byte[] b = Convert.FromBase64String(st_Original);
            return System.Text.Encoding.ASCII.GetString(b);
        }

        public static string Base64Encode(string plainText)
        {
            // UTF-8 keeps non-ASCII characters, so for such text the result differs from Crip's.
            var plainTextBytes = System.Text.Encoding.UTF8.GetBytes(plainText);
            return System.Convert.ToBase64String(plainTextBytes);
        }

        
    }
}
