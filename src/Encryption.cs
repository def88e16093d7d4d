/*
 * Offers two string transforms: an upper-case hexadecimal MD5 digest of ASCII text, and a
 * character-by-character XOR with a repeating key that keeps a result only when it falls in a
 * narrow printable range.
 */
using System;
using System.Collections;
using System.Security.Cryptography;
using System.Text;

namespace Renmera.Common
{
    public static class Encryption
    {
        #region MD5

        static public string CalculateMD5Hash(string input) 
        { 
            // step 1, calculate MD5 hash from input 
            MD5 md5 = System.Security.Cryptography.MD5.Create(); 
            // ASCII encoding turns every non-ASCII character into '?', so inputs that differ only
            // in such characters hash alike.
            byte[] inputBytes = System.Text.Encoding.ASCII.GetBytes(input); 
            byte[] hash = md5.ComputeHash(inputBytes); 
 
            // step 2, convert byte array to hex string 
            StringBuilder sb = new StringBuilder(); 
            for (int i = 0; i < hash.Length; i++) 
            { 
                // "X2" writes two upper-case hex digits per byte, so the 16-byte digest becomes a
                // 32-character string.
                sb.Append(hash[i].ToString("X2")); 
            } 
            return sb.ToString(); 
        } 

        #endregion

        #region pasword encrypt/decrypt

        static private string EncryptKey = "\"|$}&~()*";

        /// <summary>
        /// Packs exactly eight bits into one byte, with bit 0 as the least significant bit; any
        /// other count throws.
        /// </summary>
        static private byte ConvertToByte(BitArray bits)
        {
            if (bits.Count != 8)
            {
                throw new ArgumentException("bits");
            }

            byte[] bytes = new byte[1];
            bits.CopyTo(bytes, 0);
            return bytes[0];
        }

        static public string ToggleCrypt(string s)
        {
            string ret = "";

            char[] cArray = s.ToCharArray();
            for (int i = 0; i < cArray.Length; i++)
            {
                // Convert.ToByte throws OverflowException for a character above 255; the key
                // character is picked by position, wrapping around the key's length.
                BitArray b = new BitArray(new byte[] { Convert.ToByte(cArray[i]) });
                BitArray k = new BitArray(new byte[] { Convert.ToByte(EncryptKey[i % EncryptKey.Length]) });
                BitArray result = b.Xor(k);

                char o = (char)ConvertToByte(result);
                // Only results from 43 to 125 replace the character; any other result keeps the
                // input character, so the output length always equals the input length.
                if ((o > 42) && (o < 126))
                {
                    ret = ret + o;
                }
                else
                {
                    ret = ret + cArray[i];
                }
            }
            return ret;
        }

        #endregion
    }
}
