/*
 * Provides hashing and password-based AES helpers for strings. Encrypt and Decrypt derive a
 * 32-byte key from the SHA-256 of the reversed, untrimmed password and a 16-byte IV from the MD5
 * of the trimmed password. The same password therefore gives the same key and IV, and both
 * directions must derive them the same way. The one-argument overloads use the current server
 * token id as the password, and Decrypt returns its input unchanged on any failure.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.IO;
using System.Text.Unicode;

namespace PelreRel.Services
{
    static class Encryption
    {
        public static Byte[] getHashBuffer(string Text)
        {
            MD5 md = MD5.Create();
            Byte[] data = Encoding.UTF8.GetBytes(Text ?? "");

            return md.ComputeHash(data);
        }

        /// <summary>
        /// The 16 MD5 bytes give 24 Base64 characters ending in "=="; dropping the padding leaves
        /// 22 before ReplaceInvalidChars runs.
        /// </summary>
        public static string getHashData(this string Text)
        {
            MD5 md = MD5.Create();
            Byte[] data = Encoding.UTF8.GetBytes(Text ?? "");

            return Assistant.ReplaceInvalidChars(Convert.ToBase64String(md.ComputeHash(data)).Replace("=", ""));
        }

        public static Byte[] getSHA256(string text)
        {
            var sh = SHA256.Create();
            var bytes = Encoding.UTF8.GetBytes(text ?? "");

            return sh.ComputeHash(bytes);
        }

        public static string Encrypt(this string content)
        {
            return content.Encrypt(WPServer.Instance.Token.id);
        }

        /// <summary>
        /// A blank password returns the trimmed content unencrypted. The output is bare Base64 with
        /// no prefix.
        /// </summary>
        public static string Encrypt(this string content, string password)
        {
            content = (content ?? "").Trim();
            if (string.IsNullOrWhiteSpace(password)) return content;

            // For the password " abc", the IV comes from the MD5 of "abc" and the key from the
            // SHA-256 of "cba ", because only the IV uses the trimmed text.
            var iv = getHashBuffer(password.Trim());
            var hashPass = getSHA256(string.Join("", password.Reverse()));

            var key = hashPass.ToList();

            byte[] encrypted;
            using (Aes aesAlg = Aes.Create())
            {
                aesAlg.Key = key.ToArray();
                aesAlg.IV = iv;

                // Create an encryptor to perform the stream transform.
                var encryptor = aesAlg.CreateEncryptor(aesAlg.Key, aesAlg.IV);

                // Create the streams used for encryption.
                using (MemoryStream msEncrypt = new MemoryStream())
                {
                    using (CryptoStream csEncrypt = new CryptoStream(msEncrypt, encryptor, CryptoStreamMode.Write))
                    {
                        using (StreamWriter swEncrypt = new StreamWriter(csEncrypt))
                        {
                            //Write all data to the stream.
                            swEncrypt.Write(content ?? "");
                        }
                        // Read after the writer is disposed, since disposing flushes the final
                        // padded block into the memory stream.
                        encrypted = msEncrypt.ToArray();
                    }
                }
            }

            // Return the encrypted bytes from the memory stream.
            return Convert.ToBase64String(encrypted);
        }

        /// <summary>
        /// Checks only the text prefix, not whether the rest decodes.
        /// </summary>
        public static bool IsEncrypt(this string content)
        {
            if (content.StartsWith("Encrypted -"))
                return true;

            return false;
        }

        public static string Decrypt(this string content)
        {
            return content.Decrypt(WPServer.Instance.Token.id, true);
        }

        /// <summary>
        /// With isCheckEncrypted true, only content starting with "Encrypted -" is decrypted and
        /// anything else comes back unchanged. With it false, content without the prefix is
        /// decrypted as it is.
        /// </summary>
        public static string Decrypt(this string content, string password, bool isCheckEncrypted = true)
        {
            var source = content;
            if (string.IsNullOrWhiteSpace(password)) return content;

            if (content.StartsWith("Encrypted -"))
            {
                // Removes "Encrypted - ", including its trailing space, wherever it appears in the
                // string.
                content = content.Replace("Encrypted - ", "");
            } else if (isCheckEncrypted)
            {
                return content;
            }

            var iv = getHashBuffer(password.Trim());
            var hashPass = getSHA256(string.Join("", password.Reverse()));

            var key = hashPass.ToList();

            string plaintext = "";

            try
            {
                var cipherTextBytes = Convert.FromBase64String(content);

                using (Aes aesAlg = Aes.Create())
                {
                    aesAlg.Key = key.ToArray();
                    aesAlg.IV = iv;

                    // Create a decrytor to perform the stream transform.
                    var decryptor = aesAlg.CreateDecryptor(aesAlg.Key, aesAlg.IV);

                    // Create the streams used for decryption.
                    using (MemoryStream msDecrypt = new MemoryStream(cipherTextBytes))
                    {
                        using (CryptoStream csDecrypt = new CryptoStream(msDecrypt, decryptor, CryptoStreamMode.Read))
                        {
                            using (StreamReader srDecrypt = new StreamReader(csDecrypt))
                            {
                                // Read the decrypted bytes from the decrypting stream
                                // and place them in a string.
                                plaintext = srDecrypt.ReadToEnd();
                            }
                        }
                    }
                }

                return plaintext;
            }
            catch(Exception ex)
            {
                // Bad Base64, or a wrong password that breaks the padding, lands here and returns
                // the untouched input with any prefix.
                return source;
            }
        }
    }
}
