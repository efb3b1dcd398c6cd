/*
 * Encrypts UTF-8 text with DES into an uppercase hex string and decrypts it back, using one ASCII
 * string as both key and IV, taken from the argument or else from the SDK_DES_KEY environment
 * variable. Both methods catch every exception and return null, so a null result stands for any
 * failure: no key, wrong key length, bad hex or bad padding.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace CymeTor.Func
{
    /// <summary>
    /// DES加密工具类
    /// </summary>
    public class HelpEncrypt
    {
        /// <summary>
        /// 获取默认的密钥，取自环境变量SDK_DES_KEY，未设置时加解密返回null
        /// </summary>
        /// <returns>默认密钥</returns>
        private static string GetDefaultKeyAndIv()
        {
            return Environment.GetEnvironmentVariable("SDK_DES_KEY");
        }

        /// <summary>
        /// 加密方法
        /// </summary>
        /// <param name="str">源字符串</param>
        /// <param name="keyAndIv">随机密钥</param>
        /// <returns>加密后的hex字符串</returns>
        public static string Encode(string str, string keyAndIv = null)
        {
            try
            {
                // An empty keyAndIv counts as absent; when the variable is unset the key is null,
                // GetBytes throws, and the catch returns null.
                keyAndIv = string.IsNullOrEmpty(keyAndIv) ? GetDefaultKeyAndIv() : keyAndIv;
                DESCryptoServiceProvider DES = new DESCryptoServiceProvider();
                // DES takes exactly 8 key bytes, so the string must be 8 ASCII characters, and the
                // same 8 bytes become the IV.
                DES.Key = Encoding.ASCII.GetBytes(keyAndIv);
                DES.IV = Encoding.ASCII.GetBytes(keyAndIv);

                byte[] inputByteArray = Encoding.UTF8.GetBytes(str);

                using (MemoryStream ms = new MemoryStream())
                {
                    using (var crypStream = new CryptoStream(ms, DES.CreateEncryptor(), CryptoStreamMode.Write))
                    {
                        crypStream.Write(inputByteArray, 0, inputByteArray.Length);
                        // FlushFinalBlock writes the padded last block, so ms must be read only
                        // after it. With the default PKCS7 padding, 5 input bytes give 8 cipher
                        // bytes (16 hex chars) and 8 input bytes give 16 (32 hex chars).
                        crypStream.FlushFinalBlock();
                        StringBuilder builder = new StringBuilder();
                        byte[] bytes = ms.ToArray();
                        foreach (byte num in bytes)
                        {
                            // Each byte becomes two uppercase hex digits, e.g. 10 becomes "0A",
                            // which is the pair format Decode reads back.
                            builder.AppendFormat("{0:X2}", num);
                        }
                        return builder.ToString();
                    }
                }
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// 解密方法
        /// </summary>
        /// <param name="str">hex串</param>
        /// <param name="keyAndIv">密钥</param>
        /// <returns>原始文本</returns>
        public static string Decode(string str, string keyAndIv = null)
        {
            try
            {
                keyAndIv = string.IsNullOrEmpty(keyAndIv) ? GetDefaultKeyAndIv() : keyAndIv;
                DESCryptoServiceProvider DES = new DESCryptoServiceProvider();
                DES.Key = Encoding.ASCII.GetBytes(keyAndIv);
                DES.IV = Encoding.ASCII.GetBytes(keyAndIv);

                // Integer division drops a trailing odd character; "0A1F" becomes the bytes 0x0A
                // and 0x1F, while a non-hex pair throws FormatException and yields null.
                byte[] inputByteArray = new byte[str.Length / 2];
                for (int i = 0; i < (str.Length / 2); i++)
                {
                    inputByteArray[i] = (byte)Convert.ToInt32(str.Substring(i * 2, 2), 16);
                }

                using (MemoryStream ms = new MemoryStream())
                {
                    using (var crypStream = new CryptoStream(ms, DES.CreateDecryptor(), CryptoStreamMode.Write))
                    {
                        crypStream.Write(inputByteArray, 0, inputByteArray.Length);
                        // A wrong key or damaged ciphertext fails the padding check here; the
                        // exception is caught and null is returned.
                        crypStream.FlushFinalBlock();

                        return Encoding.UTF8.GetString(ms.ToArray());
                    }
                }
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
