/*
 * Holds the service's key-value settings and validates them, with SetDefaults giving each known
 * key an initial value. The parameterless constructor reads conf/gt_service_main.cfg and then an
 * optional conf/gt_service_<computer>.cfg through TryReadConfigFile, records the outcome in
 * ConfRight, and derives the static BaseUrl from the REST address and port. CheckConfigs corrects
 * some values, such as the sync interval and a main's sync source, and rejects others. When both
 * sync user and password are set, it replaces their encoded forms with text produced by
 * SplitCipherAndKey, Decrypt and DePepper. The other two constructors build copies whose nonempty
 * credentials are masked as "****".
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Security.Cryptography;
using System.Text;
using service.Enums;
using service.Extensions;
using service.Logging;
using NLog;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Paddings;
using Org.BouncyCastle.Crypto.Parameters;

namespace service.Config
{
    /// <summary>
    /// Provides access to some / nearly every configuration flag in GENIUS TOOLS CAD Services global configuration file.
    /// </summary>
    [Serializable]
    public class GTServiceConfig : GTAbstractConfig
    {
        #region Constants

        private const string CfgFile = "conf/gt_service_main.cfg";
        /// <summary>
        /// Bit size shared by the salt, the IV and the derived key (each 256 / 8 = 32 bytes), and
        /// also the Rijndael block size used in Decrypt.
        /// </summary>
        private const int Keysize = 256;
        /// <summary>
        /// PBKDF2 iteration count; a different count derives a different key from the same key text
        /// and salt.
        /// </summary>
        private const int DerivationIterations = 1000;

        /// <summary>
        /// Accepted values of service.type; CheckConfigs compares them ignoring case.
        /// </summary>
        public const string Main = "main";
        public const string Satellite = "satellite";

        public const string ServiceType = "service.type";

        public const string ServiceSyncSource = "service.sync.source";
        public const string ServiceSyncInterval = "service.sync.interval";
        public const string ServiceSyncHandler = "service.sync.handler";
        public const string ServiceSyncUser = "service.sync.user";
        public const string ServiceSyncPassword = "service.sync.password";
        public const string ServiceLicServer = "service.lic.server";

        public const string ServiceUpdateSource = "service.update.source";
        public const string ServiceUpdateHandler = "service.update.handler";

        public const string ServiceRestPort = "service.rest.port";
        public const string ServiceRestBaseAddress = "service.rest.baseaddress";

        public const string ShareSyncInterval = "share.sync.interval";

        public const string ServiceAddFirewall = "service.add.firewall";

        public const string Debug = "debug";
        public const string IgnoreSslErrors = "service.https.ignore.errors";

        public const string PushWhiteList = "service.push.whitelist";

        #endregion Constants

        #region Properties

        /// <summary>
        /// Override for ComputerName shared by all instances; while it is null, the machine name is
        /// used.
        /// </summary>
        private static string _computerName;

        /// <summary>
        /// True only when the last file read and checked by the parameterless constructor passed
        /// and the REST settings are valid; the other constructors leave it false.
        /// </summary>
        public readonly bool ConfRight;

        /// <summary>
        /// Static, so each parameterless construction overwrites it for the whole process.
        /// </summary>
        public static string BaseUrl { get; internal set; }

        public static string ComputerName
        {
            get => _computerName ?? Environment.MachineName;
            set => _computerName = value;
        }

        public static bool IsDevelop { get; internal set; }

        /// <summary>
        /// Lower-cases service.type before comparing, so "MAIN" also counts as main.
        /// </summary>
        public bool IsMain => this[ServiceType].ToLower().Equals(Main);

        #endregion Properties

        #region Methods

        protected GTServiceConfig(SerializationInfo info,
            StreamingContext context) : base(info, context)
        {
        }

        public GTServiceConfig(string file) : base(Path.Combine(Environment.CurrentDirectory, "conf", file))
        {
            try
            {
                ReadConfig(Path.Combine(Environment.CurrentDirectory, "conf", file));
            }
            catch (Exception e)
            {
                Logger.Error("Could not read configuration file {0}", Path.Combine(Environment.CurrentDirectory, "conf", file));
                Logger.Debug(e);
            }
            RemoveOrHideEntries();
        }

        /// <summary>
        /// Loopback constructor for Client functionalities
        /// </summary>
        public GTServiceConfig(GTServiceConfig config)
        {
            // Copies every entry, including credentials that may already be decrypted, before they
            // are masked below.
            foreach (var entry in config) this[entry.Key] = entry.Value;
            // An empty user stays empty; any other value becomes "****".
            this[ServiceSyncUser] = this[ServiceSyncUser].IsEmpty() ? this[ServiceSyncUser] : "****";
            this[ServiceSyncPassword] = this[ServiceSyncPassword].IsEmpty() ? this[ServiceSyncPassword] : "****";
        }


        // Standard constructor
        public GTServiceConfig() : base(Path.GetFullPath(CfgFile))
        {
            var cfgPath = Path.GetFullPath(CfgFile);

            // The main file is read and validated first.
            ConfRight = TryReadConfigFile(cfgPath);

            var computerCfgPath = Path.GetFullPath($"conf/gt_service_{ComputerName}.cfg");
            if (File.Exists(computerCfgPath))
            {
                // The computer-specific file is read into the same instance, and its result
                // replaces ConfRight, so the main file's outcome is not kept. For example,
                // ComputerName "WS01" looks for conf/gt_service_WS01.cfg.
                ConfRight = TryReadConfigFile(computerCfgPath);
            }
            

            if (string.IsNullOrWhiteSpace(this[ServiceRestPort])
                || string.IsNullOrWhiteSpace(this[ServiceRestBaseAddress]))
            {
                Logger.Error("RestPort and Rest BaseAddress must be filled");
                ConfRight = false;
            }

            // Only the exact string "1" turns on debug logging.
            if (this[Debug] == "1")
            {
                GTLogConfiguration.EnableDebugForAllRules();
                Logger.Debug("Debug Logging enabled");
            }

            if (!this[ServiceRestBaseAddress].StartsWith("http://", StringComparison.OrdinalIgnoreCase))
            {
                BaseUrl = $"http://{this[ServiceRestBaseAddress]}:{this[ServiceRestPort]}";
            }
            else
            {
                BaseUrl = this[ServiceRestBaseAddress] ?? "";
            }

            // The scheme must be http, and anything TryCreate cannot parse as an absolute URI also
            // fails.
            var isValidUri = Uri.TryCreate(BaseUrl, UriKind.Absolute, out var u) &&
                             u.Scheme == Uri.UriSchemeHttp;
            if (!isValidUri)
            {
                Logger.Error("Invalid RestBaseAddress {0}", BaseUrl);
                ConfRight = false;
            }
        }

        /// <summary>
        /// The type defaults to satellite, and the REST port and address default to empty, which
        /// the parameterless constructor reports as an error unless a file sets them.
        /// </summary>
        protected override void SetDefaults(string cfgPath)
        {
            this[ServiceType] = Satellite;

            // Defaults to a caddepot folder under an ancestor of the application base directory;
            // InvalidOperationException is thrown when that ancestor chain does not exist.
            this[ServiceSyncSource] = Path.Combine(Directory.GetParent(AppDomain.CurrentDomain.BaseDirectory)?.Parent?.Parent?.FullName ?? throw new InvalidOperationException("Can not find caddepot"), "caddepot");
            // The same value CheckConfigs restores when an interval is invalid.
            this[ServiceSyncInterval] = "60";
            this[ServiceSyncHandler] = FileSync;
            this[ServiceSyncUser] = string.Empty;
            this[ServiceSyncPassword] = string.Empty;
            this[ServiceLicServer] = "7766@localhost";

            this[ServiceUpdateHandler] = FileSync;
            this[ServiceUpdateSource] = string.Empty;

            this[ServiceRestPort] = string.Empty;
            this[ServiceRestBaseAddress] = string.Empty;

            this[ServiceEnvWhiteList] = string.Empty;

            this[ShareSyncInterval] = "480";

            this[Debug] = "0";
            this[ServiceAddFirewall] = "1";
            this[IgnoreSslErrors] = "0";

            this[PushWhiteList] = "none";
        }

        /// <summary>
        /// Input layout after Base64 decoding: 32 bytes of salt, then 32 bytes of IV, then the
        /// ciphertext. The key is derived from the key text with PBKDF2-SHA256 at 1000
        /// iterations.
        /// </summary>
        public static string Decrypt(string cipherText, string keyText)
        {
            // Throws FormatException for text that is not Base64.
            var fullCipher = Convert.FromBase64String(cipherText);

            var salt = fullCipher.Take(Keysize / 8).ToArray();
            var iv = fullCipher.Skip(Keysize / 8).Take(Keysize / 8).ToArray();
            // Everything after the first 64 bytes is ciphertext.
            var cipher = fullCipher.Skip(Keysize * 2 / 8).Take(fullCipher.Length - Keysize * 2 / 8).ToArray();

            using (var rfc2898DeriveBytes = new Rfc2898DeriveBytes(keyText, salt, DerivationIterations, HashAlgorithmName.SHA256))
            {
                // Derives a 32-byte key from the key text and the stored salt.
                var key = rfc2898DeriveBytes.GetBytes(Keysize / 8);

                // Rijndael with a 256-bit block, which .NET's own ciphers don't do.
                var rijndael = new PaddedBufferedBlockCipher(new CbcBlockCipher(new RijndaelEngine(Keysize)), new Pkcs7Padding());
                // false selects decryption; the 32-byte IV matches the 256-bit block size.
                rijndael.Init(false, new ParametersWithIV(new KeyParameter(key), iv));

                // DoFinal removes the PKCS7 padding and throws when the padding or data length is
                // wrong, for example when the key text does not match.
                return Encoding.UTF8.GetString(rijndael.DoFinal(cipher));
            }
        }

        /// <summary>
        /// Splits a stored value into Base64 ciphertext and key text. Characters outside + / 0-9 =
        /// A-Z a-z are deleted first, and removed counts each deleted occurrence. With n =
        /// remaining length minus removed, odd positions below n go to the key and every other
        /// position goes to the ciphertext. Example: "ab-cdefg" loses '-', leaving "abcdefg" (7
        /// characters) with removed 1 and n 6. Positions 1, 3 and 5 give the key "bdf", and
        /// positions 0, 2, 4 and 6 give the ciphertext "aceg".
        /// </summary>
        private static string[] SplitCipherAndKey(string value)
        {
            var removed = 0;
            // The query runs over the original string, so reassigning value inside the loop does
            // not change what is enumerated. A repeated character is replaced on its first hit but
            // still counted on later hits.
            foreach (var c in (from c in value
                where c != '+' &&
                      (c < '/' || c > '9') &&
                      c != '=' &&
                      (c < 'A' || c > 'Z') &&
                      (c < 'a' || c > 'z')
                select c))
            {
                value = value.Replace(c.ToString(), "");
                removed += 1;
            }

            var n = value.Length - removed;
            var cipherText = new StringBuilder();
            var keyText = new StringBuilder();

            for (var i = 0; i < value.Length; i++)
            {
                if (i % 2 != 0 && i < n)
                    keyText.Append(value[i]);
                else
                    cipherText.Append(value[i]);
            }

            return [cipherText.ToString(), keyText.ToString()];
        }

        private bool CheckConfigs()
        {
            // Same ancestor lookup as SetDefaults; the exception it can throw is caught by
            // TryReadConfigFile.
            var dir = Directory.GetParent(AppDomain.CurrentDomain.BaseDirectory)?.Parent?.Parent?.FullName ?? throw new InvalidOperationException("Can not find caddepot");
            var localCadFolder = Path.Combine(dir, "caddepot");

            // Any type other than main or satellite fails before the remaining checks run.
            if (!this[ServiceType].Equals(Main,
                    StringComparison.OrdinalIgnoreCase) &&
                !this[ServiceType].Equals(Satellite,
                    StringComparison.OrdinalIgnoreCase)
               )
            {
                Logger.Error("The value of {0} {1} is not defined well. Use either {2} or {3}. ", CfgFile, ServiceType, Main, Satellite);
                return false;
            }

            #region warning and correction
            
            // A main whose base address names localhost but not ComputerName is refused. For
            // example, address "localhost" with computer "WS01" fails.
            if (IsMain && !this[ServiceRestBaseAddress].Contains(ComputerName, StringComparison.OrdinalIgnoreCase) && this[ServiceRestBaseAddress].Contains("localhost", StringComparison.OrdinalIgnoreCase))
            {
                Logger.Error("It seems, service should be a satellite. But config says main.");
                return false;
            }
            
            // Uses exact, case-sensitive string equality against the computed local caddepot path.
            if (this[ServiceType].ToLower().Equals(Satellite) && this[ServiceSyncSource] == localCadFolder)
            {
                Logger.Error("Main and Satellite folders must not be equal with service type satellite!");
                return false;
            }

            if (!this[ServiceSyncHandler].Equals(FileSync,
                    StringComparison.OrdinalIgnoreCase) &&
                !this[ServiceSyncHandler].Equals(HttpSync,
                    StringComparison.OrdinalIgnoreCase) &&
                !this[ServiceSyncHandler].Equals(FtpSync,
                    StringComparison.OrdinalIgnoreCase)
               )
            {
                Logger.Error("The value of {0} {1} is not defined well. Use either {2}, {3} or {4}. ", CfgFile, ServiceSyncHandler, FileSync, HttpSync, FtpSync);
                return false;
            }

            // A main falls back to the local caddepot and continues, while a satellite without a
            // valid source fails.
            if (this[ServiceSyncSource].IsEmpty() || !PathChecker())
            {
                if (this[ServiceType].ToLower().Equals(Main))
                {
                    this[ServiceSyncSource] = localCadFolder;
                    Logger.Error("{0} {1} is either empty or uses invalid characters. Using local caddepot for generating file list for synchronisation.", CfgFile, ServiceSyncSource);
                }
                else
                {
                    Logger.Error("{0} {1} is either empty or uses invalid characters: {2}. Cannot start synchronisation.", CfgFile, ServiceSyncSource, this[ServiceSyncSource]);
                    return false;
                }
            }

            // A non-numeric or negative interval is reset to "60" without failing the check; 0 is
            // accepted.
            if (!int.TryParse(this[ServiceSyncInterval],
                    out var checkInt) ||
                checkInt < 0)
            {
                Logger.Error("{0} {1} is invalid (either not an integer or below 0). It is automatically set to 60. ", CfgFile, ServiceSyncInterval);
                this[ServiceSyncInterval] = "60";
            }

            #endregion warning and correction

            // Credentials are decoded only when both are present; if either is empty, validation
            // succeeds without them.
            if (this[ServiceSyncUser].IsEmpty() ||
                this[ServiceSyncPassword].IsEmpty()) return true;

            return Credentials();
        }

        /// <summary>
        /// Both values must be in encoded form, so a plain user or password fails. On success, the
        /// decoded text replaces the stored value in place, and later reads see plain credentials.
        /// A failure in the user step returns before the password is touched.
        /// </summary>
        private bool Credentials()
        {
            // The '-' marks an encoded user. It is not a Base64 character, so SplitCipherAndKey
            // strips it before decoding.
            if (this[ServiceSyncUser].Contains('-'))
            {
                try
                {
                    var userParts = SplitCipherAndKey(this[ServiceSyncUser]);
                    // Decrypt yields a padded string that DePepper thins back to the actual value.
                    this[ServiceSyncUser] = DePepper(Decrypt(userParts[0],
                        userParts[1]));
                }
                catch (Exception e)
                {
                    Logger.Error("The encrypted value in {0}: {1} is not a username. \nError: {2}", CfgFile, ServiceSyncUser, e);
                    return false;
                }
            }
            else
            {
                Logger.Error("The encrypted value in {0}: {1} is not a username", CfgFile, ServiceSyncUser);
                return false;
            }

            // The '!' marks an encoded password and is stripped by SplitCipherAndKey in the same
            // way.
            if (this[ServiceSyncPassword].Contains('!'))
            {
                try
                {
                    var passwordParts = SplitCipherAndKey(this[ServiceSyncPassword]);
                    this[ServiceSyncPassword] = DePepper(Decrypt(passwordParts[0],
                        passwordParts[1]));
                }
                catch (Exception e)
                {
                    Logger.Error("The encrypted value in {0}: {1} is not a password. \nError: {2}", CfgFile, ServiceSyncPassword, e);
                    return false;
                }
            }
            else
            {
                Logger.Error("The encrypted value in {0}: {1} is not a password", CfgFile, ServiceSyncPassword);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Keeps the characters at even positions: "aXbYc" becomes "abc".
        /// </summary>
        private static string DePepper(string enc)
        {
            return enc.Where((_, i) => i % 2 == 0).Aggregate("", (current, t) => current + t);
        }

        /// <summary>
        /// A file handler needs a fully qualified path, and FTP and HTTP handlers need a source
        /// that begins with the handler's own value. Handler values here are compared with exact
        /// ==, unlike the case-insensitive check in CheckConfigs.
        /// </summary>
        private bool PathChecker()
        {
            if (this[ServiceSyncHandler] == FileSync &&
                Path.IsPathFullyQualified(this[ServiceSyncSource]!)
                || this[ServiceSyncHandler] == FtpSync &&
                this[ServiceSyncSource].StartsWith(FtpSync)
                || this[ServiceSyncHandler] == HttpSync &&
                this[ServiceSyncSource].StartsWith(HttpSync)
               )
            {
                return true;
            }

            return false;
        }

        private void ReadConfig(string cfgPath)
        {
            ReadConfigFile(cfgPath);
        }

        private void RemoveOrHideEntries()
        {
            this[ServiceSyncUser] = this[ServiceSyncUser].IsEmpty() ? this[ServiceSyncUser] : "****";
            this[ServiceSyncPassword] = this[ServiceSyncPassword].IsEmpty() ? this[ServiceSyncPassword] : "****";

            // Keys are copied to a list first so entries can be removed while iterating.
            var remove = new System.Collections.Generic.List<string>(Keys);
            foreach (var key in remove.Where(key => this[key].IsEmpty())) Remove(key);
        }

        /// <summary>
        /// Any exception from reading or checking, including a failed ancestor lookup, is logged
        /// and reported as false.
        /// </summary>
        private bool TryReadConfigFile(string cfgPath)
        {
            try
            {
                ReadConfig(cfgPath);
                return CheckConfigs();
            }
            catch (Exception e)
            {
                Logger.Error("Cannot read CFG file {0}. \nError: {1}", cfgPath, e);
                return false;
            }
        }

        #endregion Methods
    }
}
