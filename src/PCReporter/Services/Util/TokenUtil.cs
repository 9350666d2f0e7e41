/*
 * Resolves the license token. A license.key file in the application base directory takes priority
 * and is formatted and length-checked. Without that file, a token stored encrypted in a file-based
 * JSON config is decrypted and used instead. Every rejection is sent to
 * ReportingService.ErrorReporter before the exception is thrown. Encrypt and Decrypt both build an
 * AES cipher with the same key setting and differ only in the action passed.
 */
namespace PCReporter.Services.Util
{
    using Newtonsoft.Json;
    using PCReporter.Common.Base;
    using PCReporter.Common.Enums;
    using PCReporter.Common.Extensions;
    using PCReporter.Common.Interfaces;
    using PCReporter.Services.Config;
    using PCReporter.Services.Reporting;
    using System;
    using System.IO;

    /// <summary>
    /// Token utility.
    /// </summary>
    public static class TokenUtil
    {
        /// <summary>
        /// Gets token from file.
        /// </summary>
        /// <param name="config">Configuration.</param>
        /// <returns>Token.</returns>
        public static string GetTokenFromFile(IConfig config)
        {
            // An InvalidOperationException from GetLicenseFilePath is not caught here and reaches
            // the caller.
            string licenseFilePath = GetLicenseFilePath();
            string unencryptedToken = string.Empty;

            // Only the file's existence picks the branch: an empty or invalid file throws and
            // never falls back to the config token.
            if (File.Exists(licenseFilePath))
            {
                unencryptedToken = File.ReadAllText(licenseFilePath);

                if (string.IsNullOrWhiteSpace(unencryptedToken))
                {
                    ReportingService.ErrorReporter.Send("License file is empty");
                    throw new ArgumentException("License file is empty");
                }

                // The length check below applies to the string after ToLicenseFormat, not to the
                // raw file text.
                unencryptedToken = unencryptedToken.ToLicenseFormat();

                // Lengths 4 through 100 inclusive pass; for example, 3 or 101 characters are
                // rejected.
                if (unencryptedToken.Length < 4 || unencryptedToken.Length > 100)
                {
                    var error = $"Invalid license key (length: {unencryptedToken.Length})";
                    ReportingService.ErrorReporter.Send(error);
                    throw new InvalidDataException(error);
                }

                return unencryptedToken;
            }
            else
            {
                // Reached only when license.key is absent.
                var existingToken = GetExistingToken(config);

                // GetExistingToken returns an empty string for a config that is not a FileConfig
                // or has a blank Token, and control then falls through to the not-found error.
                if (!string.IsNullOrWhiteSpace(existingToken))
                {
                    return existingToken;
                }

            }
            // The message names the license file path even when the config lookup was what came up
            // empty.
            var error2 = $"License file {licenseFilePath} not found";
            ReportingService.ErrorReporter.Send(error2);
            throw new ArgumentNullException(error2);
        }

        /// <summary>
        /// Gets file path to license.
        /// </summary>
        /// <returns>File path.</returns>
        public static string GetLicenseFilePath()
        {
            try
            {
                // Any exception from GetPath or Path.Combine is replaced by the
                // InvalidOperationException below.
                return Path.Combine(
                  GetPath(),
                  "license.key");
            }
            catch
            {
                throw new InvalidOperationException("Invalid License file path");
            }
        }

        /// <summary>
        /// Gets path.
        /// </summary>
        /// <returns>Path.</returns>
        public static string GetPath()
        {
            // This is the directory the application was loaded from, not the current working
            // directory.
            return AppDomain.CurrentDomain.BaseDirectory;
        }

        /// <summary>
        /// Gets existing token.
        /// </summary>
        /// <param name="config">Configuration.</param>
        /// <exception cref="InvalidOperationException">Exception on invalid json format.</exception>
        /// <returns>Token.</returns>
        private static string GetExistingToken(IConfig config)
        {
            // Stays null for any config that is not a FileConfig, so the ?. check below makes the
            // method return an empty string.
            PCRConfig typedConfig = null;

            if (config is FileConfig)
            {
                // Exceptions from reading the config file, such as a missing file, are not wrapped
                // and propagate out of GetTokenFromFile.
                var json = File.ReadAllText((config as FileConfig).ConfigPath);

                // DateParseHandling.None keeps date-like strings as plain strings, and
                // NullValueHandling.Ignore leaves properties at their defaults when the JSON holds
                // null.
                var settings = new JsonSerializerSettings()
                {
                    DateParseHandling = DateParseHandling.None,
                    NullValueHandling = NullValueHandling.Ignore
                };

                try
                {
                    typedConfig = JsonConvert.DeserializeObject<PCRConfig>(json, settings);
                }
                catch
                {
                    // Every deserialization error, whatever its type, surfaces as an
                    // InvalidOperationException.
                    throw new InvalidOperationException($"Invalid json file read {json}");
                }
            }

            // A JSON text of "null" deserializes to a null config, which this ?. also turns into
            // the empty-string result.
            if (!string.IsNullOrWhiteSpace(typedConfig?.Token))
            {
                return Decrypt(typedConfig.Token);
            }
            return string.Empty;
        }

        /// <summary>
        /// Decrypts a token.
        /// </summary>
        /// <param name="encryptedToken">Encrypted token.</param>
        /// <returns>Decrypted token.</returns>
        public static string Decrypt(string encryptedToken)
        {
            // The key, token and action are all set before Build. Encrypt uses the same key, so
            // only the CipherAction differs between the two methods.
            Cipher<System.Security.Cryptography.AesManaged> decrypter = new Cipher<System.Security.Cryptography.AesManaged>.Builder()
                                                                        .SetKey(Common.Settings.TokenKey)
                                                                        .SetToken(encryptedToken)
                                                                        .SetAction(CipherAction.Decrypt)
                                                                        .Build();

            // The decrypted text is read from the built cipher's Value.
            return decrypter.Value;
        }

        /// <summary>
        /// Encrypts a token.
        /// </summary>
        /// <param name="decryptedToken">Decrypted token.</param>
        /// <returns>Encrypted token.</returns>
        public static string Encrypt(string decryptedToken)
        {
            // This mirrors Decrypt with CipherAction.Encrypt, so its output is in the form
            // GetExistingToken later passes to Decrypt.
            Cipher<System.Security.Cryptography.AesManaged> encrypter = new Cipher<System.Security.Cryptography.AesManaged>.Builder()
                                                                        .SetKey(Common.Settings.TokenKey)
                                                                        .SetToken(decryptedToken)
                                                                        .SetAction(CipherAction.Encrypt)
                                                                        .Build();

            // The encrypted text is read from the built cipher's Value.
            return encrypter.Value;
        }
    }
}
