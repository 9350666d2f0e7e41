/*
 * Encrypts or decrypts one string with a symmetric algorithm of type T in CBC mode, using a base64
 * key. A caller sets key, token and action on the nested Builder, calls Build, then reads Value.
 * Value picks Encrypt or Decrypt from the action and returns either base64 ciphertext or UTF-8
 * plaintext.
 */
using PCReporter.Common.Enums;
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace PCReporter.Services.Util
{
    public class Cipher<T>
        where T : SymmetricAlgorithm, new()
    {
        public class Builder
        {
            private string _key;

            private string _token;

            /// <summary>
            /// Left unset, this keeps the enum's default value.
            /// </summary>
            private CipherAction _cipherAction;

            public Cipher<T>.Builder SetKey(string key)
            {
                _key = key;
                return this;
            }

            public Cipher<T>.Builder SetToken(string token)
            {
                _token = token;
                return this;
            }

            public Cipher<T>.Builder SetAction(CipherAction cipherAction)
            {
                _cipherAction = cipherAction;
                return this;
            }

            public Cipher<T> Build()
            {
                // A null, empty or whitespace-only key or token is rejected here, so the
                // constructor never receives one; the action is not checked.
                if (string.IsNullOrWhiteSpace(_key) || string.IsNullOrWhiteSpace(_token))
                {
                    throw new InvalidOperationException("Cannot perform cipher. Invalid key/token receieved.");
                }
                return new Cipher<T>(_key, _token, _cipherAction);
            }
        }

        private readonly string _key;

        private readonly string _token;

        private readonly CipherAction _action;

        private readonly SymmetricAlgorithm _cipher;

        /// <summary>
        /// Protected, so outside code must go through Builder; each Cipher creates its own fresh
        /// instance of T.
        /// </summary>
        protected Cipher(string key, string token, CipherAction action)
        {
            _key = key;
            _token = token;
            _action = action;
            _cipher = new T();
        }

        public string Value
        {
            get
            {
                // Only CipherAction.Encrypt encrypts; every other action value decrypts the token.
                if (_action == CipherAction.Encrypt)
                {
                    return Encrypt(_token);
                }
                return Decrypt(_token);
            }
        }

        private string Encrypt(string text)
        {
            using (_cipher)
            {
                _cipher.Mode = CipherMode.CBC;
                // The key string must be base64 and decode to a key size that T accepts, or
                // setting Key throws.
                _cipher.Key = Convert.FromBase64String(_key);
                // Each call generates a new random IV. Its bytes are read as ASCII text and
                // inserted before the plaintext, so they are encrypted along with it.
                _cipher.GenerateIV();
                string text2 = Encoding.ASCII.GetString(_cipher.IV);
                text = text.Insert(0, text2);
                using (MemoryStream memoryStream = new MemoryStream())
                {
                    using (CryptoStream cryptoStream = new CryptoStream((Stream)memoryStream, _cipher.CreateEncryptor(_cipher.Key, _cipher.IV), CryptoStreamMode.Write))
                    {
                        cryptoStream.Write(Encoding.UTF8.GetBytes(text), 0, Encoding.UTF8.GetByteCount(text));
                        // FlushFinalBlock writes the padded last block into the memory stream
                        // before its bytes are read out.
                        cryptoStream.FlushFinalBlock();
                        return Convert.ToBase64String(memoryStream.ToArray());
                    }
                }
            }
        }

        private string Decrypt(string text)
        {
            // The decoded token is split so that its first 16 bytes become the IV and the rest
            // becomes the ciphertext. A 48-byte input gives a 16-byte IV and 32 bytes of
            // ciphertext; input shorter than 16 bytes makes the copy throw.
            byte[] array = Convert.FromBase64String(text);
            byte[] array2 = new byte[16];
            Array.Copy(array, 0, array2, 0, array2.Length);
            byte[] array3 = new byte[array.Length - array2.Length];
            Array.Copy(array, array2.Length, array3, 0, array3.Length);
            using (_cipher)
            {
                _cipher.Mode = CipherMode.CBC;
                _cipher.Key = Convert.FromBase64String(_key);
                _cipher.IV = array2;
                using (MemoryStream stream = new MemoryStream(array3))
                {
                    using (CryptoStream cryptoStream = new CryptoStream((Stream)stream, _cipher.CreateDecryptor(_cipher.Key, _cipher.IV), CryptoStreamMode.Read))
                    {
                        // The plaintext is read back into array3 in a single Read call, and only
                        // the first count bytes are decoded as UTF-8.
                        int count = cryptoStream.Read(array3, 0, array3.Length);
                        return Encoding.UTF8.GetString(array3, 0, count);
                    }
                }
            }
        }
    }
}
