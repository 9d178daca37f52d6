/*
 * Exposes the product's Windows registry settings as static properties grouped into nested
 * classes. Each getter reads the live registry through GetValue and maps a missing, unreadable or
 * mistyped value to its own fallback. Registry setters never write directly: each one queues a
 * RegistryInfo through AddValueToSaveList, and nothing is stored until Save drains that queue, so
 * a read that follows a set still returns the old value until Save has run. License fields and the
 * proxy password are stored as AES-encrypted strings, using the key text from GetPwdEncSlt. Init
 * fills in missing cloud, SDK, update and license defaults, then calls Save once.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using PRIBETIX.Domain.Encryption;
using PRIBETIX.Domain.Rebrands;
using PRIBETIX.Shared.Exceptions;
using PRIBETIX.Shared.Extensions;
using PRIBETIX.Shared.Helpers;
using PRIBETIX.Shared.Logging;
using PRIBETIX.Domain.License;

namespace PRIBETIX.Domain.Config
{
    /// <summary>
    /// Inside this class the name Registry means this class and hides Microsoft.Win32.Registry, so
    /// the platform class is always written with its full namespace here.
    /// </summary>
    public static class Registry
    {
        #region SDK methods
        /// <summary>
        /// Read-only values kept under the SDK's global key. They have no setters. Their reads go
        /// through the branch of GetValue that opens the 64-bit registry view.
        /// </summary>
        public static class SDK
        {
            public static string CUID
            {
                get
                {
                    // The SDK key is tried first. The Windows NT CurrentVersion key is read only
                    // when the first result fails the check. When both fail, callers get
                    // MissingCUIDException rather than null, so a caller that can run without a
                    // CUID has to catch it.
                    string? cuid = GetValue<string?>("HKEY_LOCAL_MACHINE\\SOFTWARE\\WSDKGlobalReg", "WCUID");
                    if (cuid.IsNotNullOrWhiteSpace())
                        return cuid!.ToString();

                    cuid = GetValue<string?>("HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion", "WCUID");

                    if (cuid.IsNotNullOrWhiteSpace())
                        return cuid!.ToString();

                    throw new MissingCUIDException("CUID cannot be null!");
                }
            }
            public static int PartnerId
            {
                get
                {
                    // A missing value gives 2. Only a string-typed registry value gets past
                    // GetValue: a DWORD fails the cast there and also comes back as null, so it
                    // too gives 2. Text that is not a number makes int.Parse throw out of this
                    // getter.
                    string? value = GetValue<string?>("HKEY_LOCAL_MACHINE\\SOFTWARE\\WSDKGlobalReg", "PartnerId");
                    if (value == null)
                        return 2;

                    return int.Parse(value);
                }
            }
            public static int ProductId
            {
                get
                {
                    // Same rules as PartnerId, but a missing value gives 3.
                    string? value = GetValue<string?>("HKEY_LOCAL_MACHINE\\SOFTWARE\\WSDKGlobalReg", "ProductId");
                    if (value == null)
                        return 3;

                    return int.Parse(value);
                }
            }
            public static bool IsBeta
            {
                get
                {
                    // Reads the registry on every access. With a missing PartnerId this yields 2
                    // and so false.
                    return PartnerId == 1;
                }
            }
        }
        #endregion

        #region App methods
        /// <summary>
        /// Every App value lives under the HKLM path built by GenerateHKLMPath, either at its root
        /// or in the subkey named in each nested class.
        /// </summary>
        public static class App
        {
            #region App common
            public static bool DebugMode
            {
                get
                {
                    // GetValue returns null when the value is absent. Only a stored DWORD of
                    // exactly 1 turns debug mode on; absent, 0 or any other number means off.
                    object res = GetValue<int?>(GenerateHKLMPath(), "DebugMode");

                    if (res.IsNotNull() && (int)res == 1)
                        return true;
                    else
                        return false;
                }
                set
                {

                    // The bool is queued as the int 1 or 0, so Registry.SetValue stores it as a
                    // DWORD, which is the type the getter's int? cast expects.
                    AddValueToSaveList(GenerateHKLMPath(), "DebugMode", value ? 1 : 0);
                }
            }
            public static string? ShellScanPath
            {
                get
                {
                    // A missing value, or one that is not a string, comes back as null.
                    object? res = GetValue<string?>(GenerateHKLMPath(), "ShellScanPath");
                    return res as string;
                }
                set
                {
                    AddValueToSaveList(GenerateHKLMPath(), "ShellScanPath", value);
                }
            }
            #endregion
            /// <summary>
            /// The setters below skip null and empty input. A stored value therefore cannot be
            /// cleared through them, and assigning an empty string leaves the old value in place.
            /// </summary>
            public static class User
            {
                #region User obj
                public static string? Email
                {
                    get
                    {
                        // GetValue<string> yields null when the value is missing, and the as cast
                        // passes that null through.
                        object? res = GetValue<string>(GenerateHKLMPath("User"), "Email");
                        return res as string;
                    }
                    set
                    {
                        string? val = value;
                        if (StringExtensions.IsNotNullOrEmpty(val))
                            AddValueToSaveList(GenerateHKLMPath("User"), "Email", val);
                    }
                }
                public static string? Name
                {
                    get
                    {
                        object? res = GetValue<string>(GenerateHKLMPath("User"), "Name");
                        return res as string;
                    }
                    set
                    {
                        string? val = value;
                        if (StringExtensions.IsNotNullOrEmpty(val))
                            AddValueToSaveList(GenerateHKLMPath("User"), "Name", val);
                    }
                }
                public static string? Phone
                {
                    get
                    {
                        object? res = GetValue<string>(GenerateHKLMPath("User"), "Phone");
                        return res as string;
                    }
                    set
                    {
                        string? val = value;
                        if (StringExtensions.IsNotNullOrEmpty(val))
                            AddValueToSaveList(GenerateHKLMPath("User"), "Phone", val);
                    }
                }
                #endregion
            }
            /// <summary>
            /// Holds the user-facing preferences and protection options. Note that the bool
            /// settings default in different directions when their value is absent.
            /// </summary>
            public static class Settings
            {
                #region Language
                public static string ActiveLanguage
                {
                    get
                    {
                        object? res = GetValue<string?>(GenerateHKLMPath("Settings"), "ActiveLanguage");
                        // Both a missing value and an empty stored string fall back to "en-US".
                        return StringExtensions.IsNullOrEmpty(res as string) ? "en-US" : (string)res!;
                    }
                    set
                    {
                        AddValueToSaveList(GenerateHKLMPath("Settings"), "ActiveLanguage", value);
                    }
                }
                #endregion

                #region General Settings

                #region User Preferences

                public static bool DisplayTrayNotification
                {
                    get
                    {
                        // Defaults to on: a missing value gives true, and only a stored number
                        // other than 1 gives false. For example, 0 gives false, 1 gives true and
                        // absent gives true.
                        object? res = GetValue<int?>(GenerateHKLMPath("Settings"), "DisplayTrayNotification");

                        if (res == null || (int)res == 1)
                            return true;
                        else
                            return false;
                    }
                    set
                    {
                        AddValueToSaveList(GenerateHKLMPath("Settings"), "DisplayTrayNotification", value ? 1 : 0);
                    }
                }

                public static bool DisplayPromoNotification
                {
                    get
                    {
                        // Same default-on rule as DisplayTrayNotification.
                        object? res = GetValue<int?>(GenerateHKLMPath("Settings"), "DisplayPromoNotification");

                        if (res == null || (int)res == 1)
                            return true;
                        else
                            return false;
                    }
                    set
                    {
                        AddValueToSaveList(GenerateHKLMPath("Settings"), "DisplayPromoNotification", value ? 1 : 0);
                    }
                }

                public static string Theme
                {
                    get
                    {
                        object? res = GetValue<string>(GenerateHKLMPath("Settings"), "Theme");
                        // Unlike ActiveLanguage, only a missing value falls back to "dark". A
                        // stored empty string is returned as it is.
                        return (res as string) ?? "dark";
                    }
                    set
                    {
                        AddValueToSaveList(GenerateHKLMPath("Settings"), "Theme", value);
                    }
                }

                public static bool AutoLaunch
                {
                    get
                    {
                        // Defaults to on when the value is missing.
                        object? res = GetValue<int?>(GenerateHKLMPath("Settings"), "AutoLaunch");

                        if (res == null || (int)res == 1)
                            return true;
                        else
                            return false;
                    }
                    set
                    {
                        AddValueToSaveList(GenerateHKLMPath("Settings"), "AutoLaunch", value ? 1 : 0);
                    }
                }

                #endregion

                #region Protection

                public static bool RealtimeProtection
                {
                    get
                    {
                        // Defaults to off: only a stored 1 enables it, and absent or any other
                        // number gives false.
                        object? res = GetValue<int?>(GenerateHKLMPath("Settings"), "RealtimeProtection");
                        if (res == null || (int)res != 1)
                            return false;
                        else
                            return true;
                    }
                    set
                    {
                        AddValueToSaveList(GenerateHKLMPath("Settings"), "RealtimeProtection", value ? 1 : 0);
                    }
                }

                public static bool WebProtection
                {
                    get
                    {
                        // Same default-off rule as RealtimeProtection.
                        object? res = GetValue<int?>(GenerateHKLMPath("Settings"), "WebProtection");
                        if (res == null || (int)res != 1)
                            return false;
                        else
                            return true;
                    }
                    set
                    {
                        AddValueToSaveList(GenerateHKLMPath("Settings"), "WebProtection", value ? 1 : 0);
                    }
                }

                public static Enums.DetectionAction RealtimeAction
                {
                    get
                    {
                        // Missing gives Quarantine. The unboxing cast does not check that the
                        // stored number is a defined enum member, so a stored 42 comes back as
                        // (DetectionAction)42.
                        object? res = GetValue<int?>(GenerateHKLMPath("Settings"), "RealtimeAction");
                        if (res == null)
                            return Enums.DetectionAction.Quarantine;

                        return (Enums.DetectionAction)res;
                    }
                    set
                    {
                        // The enum is queued as its underlying int, so it is stored as a DWORD and
                        // read back through the int? path.
                        AddValueToSaveList(GenerateHKLMPath("Settings"), "RealtimeAction", (int)value);
                    }
                }

                public static bool CloudScanner
                {
                    get
                    {
                        // Defaults to off; only a stored 1 enables it.
                        object? res = GetValue<int?>(GenerateHKLMPath("Settings"), "CloudScanner");
                        if (res == null || (int)res != 1)
                            return false;
                        else
                            return true;
                    }
                    set
                    {
                        AddValueToSaveList(GenerateHKLMPath("Settings"), "CloudScanner", value ? 1 : 0);
                    }
                }

                public static bool AutoUpload
                {
                    get
                    {
                        // Defaults to on when the value is missing.
                        object? res = GetValue<int?>(GenerateHKLMPath("Settings"), "AutoUpload");
                        if (res == null || (int)res == 1)
                            return true;
                        else
                            return false;
                    }
                    set
                    {
                        AddValueToSaveList(GenerateHKLMPath("Settings"), "AutoUpload", value ? 1 : 0);
                    }
                }

                public static bool AutoUpdate
                {
                    get
                    {
                        // Defaults to on when the value is missing.
                        object? res = GetValue<int?>(GenerateHKLMPath("Settings"), "AutoUpdate");
                        if (res == null || (int)res == 1)
                            return true;
                        else
                            return false;
                    }
                    set
                    {
                        AddValueToSaveList(GenerateHKLMPath("Settings"), "AutoUpdate", value ? 1 : 0);
                    }
                }

                public static Enums.ScheduledScanOption ScheduledScan
                {
                    get
                    {
                        // Missing gives Disabled. As with RealtimeAction, undefined numbers are
                        // passed through unchecked.
                        object? res = GetValue<int?>(GenerateHKLMPath("Settings"), "ScheduledScan");
                        if (res == null)
                            return Enums.ScheduledScanOption.Disabled;

                        return (Enums.ScheduledScanOption)res;
                    }
                    set
                    {
                        AddValueToSaveList(GenerateHKLMPath("Settings"), "ScheduledScan", (int)value);
                    }
                }

                public static Enums.DetectionAction DetectionAction
                {
                    get
                    {
                        // Read and written the same way as RealtimeAction, but under its own value
                        // name.
                        object? res = GetValue<int?>(GenerateHKLMPath("Settings"), "DetectionAction");
                        if (res == null)
                            return Enums.DetectionAction.Quarantine;

                        return (Enums.DetectionAction)res;
                    }
                    set
                    {
                        AddValueToSaveList(GenerateHKLMPath("Settings"), "DetectionAction", (int)value);
                    }
                }
                #endregion

                public static string LastUpdate
                {
                    // Plain text, or null when missing. Its format is whatever callers store.
                    get => GetValue<string>(GenerateHKLMPath("Settings"), "LastUpdate");
                    set
                    {
                        AddValueToSaveList(GenerateHKLMPath("Settings"), "LastUpdate", value);
                    }
                }
                public static string LastScan
                {
                    // Plain text, or null when missing, like LastUpdate.
                    get => GetValue<string>(GenerateHKLMPath("Settings"), "LastScan");
                    set
                    {
                        AddValueToSaveList(GenerateHKLMPath("Settings"), "LastScan", value);
                    }
                }
                #endregion
            }
            /// <summary>
            /// The values lcns, lcnt, lcnl, lcna and lcne are stored encrypted. Their getters run
            /// the same pipeline: read the string, decrypt it with DecryptRegistryKey, parse it,
            /// and fall back to Unknown, false or null at any failed step.
            /// </summary>
            public static class License
            {
                #region License obj

                public static string? Key
                {
                    // Stored as plain text, unlike the encrypted license fields.
                    get => GetValue<string>(GenerateHKLMPath("License"), "Key");
                    set
                    {
                        string? val = value;
                        // A null key is stored as an empty string, so the value is cleared rather
                        // than left alone. IsTrial then treats the empty key as a trial.
                        if (val == null)
                            val = string.Empty;

                        AddValueToSaveList(GenerateHKLMPath("License"), "Key", val);
                    }
                }


                public static LicenseStatus Status
                {
                    get
                    {
                        // Missing gives Unknown, a failed decrypt gives Unknown, and decrypted
                        // text that is not an integer gives Unknown. Any integer is then cast
                        // without a range check.
                        object? res = GetValue<string>(GenerateHKLMPath("License"), "lcns");

                        if (res == null)
                            return LicenseStatus.Unknown;

                        string decryptedValue = string.Empty;

                        bool isDecrypted = DecryptRegistryKey((string)res, out decryptedValue);

                        if (!isDecrypted)
                            return LicenseStatus.Unknown;

                        LicenseStatus type;
                        if (!int.TryParse(decryptedValue, out int intStatus))
                            return LicenseStatus.Unknown;

                        type = (LicenseStatus)intStatus;
                        return type;
                    }
                    set
                    {
                        // The enum goes to its int, then to decimal text, then through AES. For
                        // example, a status whose int value is 2 is stored as the encryption of
                        // "2".
                        string encryptedValue = AESCrypto.Encrypt(((int)value).ToString(), GetPwdEncSlt());
                        AddValueToSaveList(GenerateHKLMPath("License"), "lcns", encryptedValue);
                    }
                }

                public static LicenseType Type
                {
                    get
                    {
                        // Same pipeline as Status, under the value name lcnt.
                        object? res = GetValue<string>(GenerateHKLMPath("License"), "lcnt");

                        if (res == null)
                            return LicenseType.Unknown;

                        string decryptedValue = string.Empty;

                        bool isDecrypted = DecryptRegistryKey((string)res, out decryptedValue);

                        if (!isDecrypted)
                            return LicenseType.Unknown;

                        LicenseType licenseType;
                        if (!int.TryParse(decryptedValue, out int intLicenseType))
                            return LicenseType.Unknown;

                        licenseType = (LicenseType)intLicenseType;
                        return licenseType;
                    }
                    set
                    {
                        // Encrypted the same way as Status, from the enum's int value as decimal
                        // text.
                        string encryptedValue = AESCrypto.Encrypt(((int)value).ToString(), GetPwdEncSlt());
                        AddValueToSaveList(GenerateHKLMPath("License"), "lcnt", encryptedValue);
                    }
                }

                public static bool IsLifeTime
                {
                    get
                    {
                        // Missing, undecryptable or unparsable values all give false.
                        object? res = GetValue<string>(GenerateHKLMPath("License"), "lcnl");

                        if (res == null)
                            return false;

                        string decryptedValue = string.Empty;

                        bool isDecrypted = DecryptRegistryKey((string)res, out decryptedValue);

                        if (!isDecrypted)
                            return false;

                        bool isLifeTime;
                        // bool.ToString in the setter writes "True" or "False", and bool.TryParse
                        // accepts those ignoring case, so the value round-trips.
                        if (!bool.TryParse(decryptedValue, out isLifeTime))
                            return false;

                        return isLifeTime;
                    }
                    set
                    {
                        bool val = value;
                        string encryptedValue = AESCrypto.Encrypt(val.ToString(), GetPwdEncSlt());
                        AddValueToSaveList(GenerateHKLMPath("License"), "lcnl", encryptedValue);
                    }
                }

                public static bool IsRecurring
                {
                    get
                    {
                        // Reads and decrypts lcnt on each access.
                        return Type == LicenseType.Recurring;
                    }
                }

                public static DateTime? ActivationDate
                {
                    get
                    {
                        // The date is stored as its Ticks count in decimal text. A null or empty
                        // stored string gives null.
                        var res = GetValue<string?>(GenerateHKLMPath("License"), "lcna");

                        if (StringExtensions.IsNullOrEmpty(res))
                            return null;

                        string decryptedValue = string.Empty;

                        bool isDecrypted = DecryptRegistryKey((string)res!, out decryptedValue);

                        if (!isDecrypted)
                            return null;

                        // Convert.ToInt64 is not guarded here, so decrypted text that is not a
                        // number throws out of the getter. The result has
                        // DateTimeKind.Unspecified, while ExpirationDate marks its result as UTC.
                        return new DateTime(Convert.ToInt64(decryptedValue));
                    }
                    set
                    {
                        DateTime? val = value;
                        string encryptedValue = string.Empty;
                        // A null date is queued as an empty string, which the getter reads back as
                        // null.
                        if (val != null)
                        {
                            long ticks = val.Value.Ticks;
                            encryptedValue = AESCrypto.Encrypt(ticks.ToString(), GetPwdEncSlt());
                        }

                        AddValueToSaveList(GenerateHKLMPath("License"), "lcna", encryptedValue);
                    }
                }

                public static long? ExpirationDateTicks
                {
                    get
                    {
                        // Same decrypt-then-parse steps as ActivationDate, but each failure is
                        // logged as a warning and returns null instead of throwing.
                        string? res = GetValue<string?>(GenerateHKLMPath("License"), "lcne");

                        if (StringExtensions.IsNullOrEmpty(res))
                            return null;

                        string decryptedValue = string.Empty;
                        bool isDecrypted = DecryptRegistryKey((string)res!, out decryptedValue);

                        if (!isDecrypted)
                        {
                            Logger.Warn("Cannot decrypt expiration date ticks string. RegistryValue: {0}", res);
                            return null;
                        }

                        long ticksDt;
                        if (!long.TryParse(decryptedValue, out ticksDt))
                        {
                            Logger.Warn("Cannot parse expiration date ticks string. TicksString: {0}", decryptedValue);
                            return null;
                        }

                        return ticksDt;
                    }
                    set
                    {
                        long? val = value;
                        string encryptedValue = string.Empty;
                        // A value of 0 is stored as an empty string, which the getter then reads
                        // back as null.
                        if (val != 0)
                        {
                            encryptedValue = AESCrypto.Encrypt(value.ToString()!, GetPwdEncSlt());
                        }

                        AddValueToSaveList(GenerateHKLMPath("License"), "lcne", encryptedValue);
                    }
                }

                public static DateTime? ExpirationDate
                {
                    get
                    {
                        // ExpirationDateTicks is evaluated twice here, so each call reads and
                        // decrypts lcne twice from the live registry.
                        if (!ExpirationDateTicks.HasValue)
                            return null;

                        return new DateTime(ExpirationDateTicks.Value, DateTimeKind.Utc);
                    }
                }

                public static string SubscriptionPlan
                {
                    // Plain text. The setter ignores null and empty input, so the plan cannot be
                    // cleared through it.
                    get => GetValue<string>(GenerateHKLMPath("License"), "SubscriptionPlan");
                    set
                    {
                        string val = value;
                        if (StringExtensions.IsNotNullOrEmpty(val))
                            AddValueToSaveList(GenerateHKLMPath("License"), "SubscriptionPlan", val);
                    }
                }

                /// <summary>
                /// Held only in memory and never written to the registry. It starts at 0 in each
                /// process until some caller sets it.
                /// </summary>
                public static int RemainingDays { get; set; }

                public static int MaxPC
                {
                    // GetValue<int> yields 0 when the value is missing, or when it is not a DWORD
                    // and the cast fails.
                    get => GetValue<int>(GenerateHKLMPath("License"), "MaxPC");
                    set
                    {
                        int val = value;
                        AddValueToSaveList(GenerateHKLMPath("License"), "MaxPC", val);
                    }
                }

                public static bool IsTrial
                {
                    get
                    {
                        // Counts as a trial either when the decrypted type is Trial or when no key
                        // is stored.
                        if (Type == LicenseType.Trial || StringExtensions.IsNullOrEmpty(Key))
                            return true;
                        else
                            return false;
                    }
                }

                public static bool IsExpired
                {
                    get
                    {
                        // Because RemainingDays starts at 0, this returns true until a caller sets
                        // RemainingDays to a non-zero value, whatever the stored Status.
                        if (Status == LicenseStatus.Expired || RemainingDays == 0)
                            return true;
                        else
                            return false;
                    }
                }

                public static int? LicenseCheckInterval
                {
                    // Null when missing, which is the signal Init uses to apply its default.
                    get => GetValue<int?>(GenerateHKLMPath("License"), "lci");
                    set
                    {
                        int? val = value;
                        AddValueToSaveList(GenerateHKLMPath("License"), "lci", val);
                    }
                }

                public static int? LicenseCheckIntervalOnBuy
                {
                    get => GetValue<int?>(GenerateHKLMPath("License"), "lci_buy");
                    set
                    {
                        int? val = value;
                        AddValueToSaveList(GenerateHKLMPath("License"), "lci_buy", val);
                    }
                }

                public static int[] LicenseRemainingIntervals
                {
                    get
                    {
                        // Stored as comma-separated text. For example, "1,2,3,7" parses to { 1, 2,
                        // 3, 7 }. Missing or empty text gives null, and a piece that is not a
                        // number makes int.Parse throw.
                        string? val = GetValue<string?>(GenerateHKLMPath("License"), "lcri");
                        if (StringExtensions.IsNullOrEmpty(val))
                            return null!;
                        else
                        {
                            return Array.ConvertAll(val!.Split(','), int.Parse);
                        }
                    }
                    set
                    {
                        int[] val = value;
                        // For example, the array { 1, 2, 3, 7 } is queued as the string "1,2,3,7".
                        string intervalsCVS = string.Join(",", val);
                        AddValueToSaveList(GenerateHKLMPath("License"), "lcri", intervalsCVS);
                    }
                }
                #endregion
            }
            public static class Proxy
            {
                public static string Host
                {
                    // Host, UserName and Port are stored as plain values that are null when
                    // missing.
                    get => GetValue<string>(GenerateHKLMPath("Proxy"), "Host");
                    set
                    {
                        AddValueToSaveList(GenerateHKLMPath("Proxy"), "Host", value);
                    }
                }
                public static int? Port
                {
                    get => GetValue<int?>(GenerateHKLMPath("Proxy"), "Port");
                    set
                    {
                        AddValueToSaveList(GenerateHKLMPath("Proxy"), "Port", value);
                    }
                }

                public static string UserName
                {
                    get => GetValue<string>(GenerateHKLMPath("Proxy"), "UserName");
                    set
                    {
                        AddValueToSaveList(GenerateHKLMPath("Proxy"), "UserName", value);
                    }
                }

                public static string Password
                {
                    get
                    {
                        // Missing or empty gives an empty string without decrypting. Any other
                        // text goes straight to AESCrypto.Decrypt rather than through
                        // DecryptRegistryKey, so this getter has no fallback for text that cannot
                        // be decrypted.
                        string res = GetValue<string>(GenerateHKLMPath("Proxy"), "Password");
                        return StringExtensions.IsNullOrEmpty(res) ? string.Empty : AESCrypto.Decrypt(res, GetPwdEncSlt());
                    }
                    set
                    {
                        // Every assigned value is encrypted before it is queued, with the same key
                        // text as the license fields.
                        string val = AESCrypto.Encrypt(value, GetPwdEncSlt());
                        AddValueToSaveList(GenerateHKLMPath("Proxy"), "Password", val);
                    }
                }
            }
            /// <summary>
            /// Each setter ignores null or empty input and logs a warning, so incoming cloud
            /// settings can never erase a stored value. Each getter returns null when its value is
            /// missing, which Init uses to find gaps to fill.
            /// </summary>
            public static class Cloud
            {
                #region Cloud properties
                public static string? ConfigURL
                {
                    get
                    {
                        object? res = GetValue<string?>(GenerateHKLMPath("Cloud"), "su");
                        return res as string;
                    }
                    set
                    {
                        string? val = value;
                        if (StringExtensions.IsNullOrEmpty(val))
                        {
                            Logger.Warn("SettingsURL was sent null from App.Cloud. Ignoring setting...");
                            return;
                        }

                        AddValueToSaveList(GenerateHKLMPath("Cloud"), "su", val);
                    }
                }
                public static string? FrontEndBaseURL
                {
                    get
                    {
                        object? res = GetValue<string?>(GenerateHKLMPath("Cloud"), "feu");
                        return res as string;
                    }
                    set
                    {
                        string? val = value;
                        if (StringExtensions.IsNullOrEmpty(val))
                        {
                            Logger.Warn("FrontEndBaseURL was sent null from App.Cloud. Ignoring setting...");
                            return;
                        }

                        AddValueToSaveList(GenerateHKLMPath("Cloud"), "feu", val);
                    }
                }
                public static string? FileUploadURL
                {
                    get
                    {
                        object? res = GetValue<string?>(GenerateHKLMPath("Cloud"), "fuu");
                        return res as string;
                    }
                    set
                    {
                        string? val = value;
                        if (StringExtensions.IsNullOrEmpty(val))
                        {
                            Logger.Warn("FileUploadURL was sent null from App.Cloud. Ignoring setting...");
                            return;
                        }

                        AddValueToSaveList(GenerateHKLMPath("Cloud"), "fuu", val);
                    }
                }
                public static string? FalsePositiveBaseURL
                {
                    get
                    {
                        object? res = GetValue<string?>(GenerateHKLMPath("Cloud"), "fpu");
                        return res as string;
                    }
                    set
                    {
                        string? val = value;
                        if (StringExtensions.IsNullOrEmpty(val))
                        {
                            Logger.Warn("FalsePositiveBaseURL was sent null from App.Cloud. Ignoring setting...");
                            return;
                        }

                        AddValueToSaveList(GenerateHKLMPath("Cloud"), "fpu", val);
                    }
                }
                public static string? LicenceManagerURL
                {
                    get
                    {
                        object? res = GetValue<string?>(GenerateHKLMPath("Cloud"), "lmu");
                        return res as string;
                    }
                    set
                    {
                        string? val = value;
                        if (StringExtensions.IsNullOrEmpty(val))
                        {
                            Logger.Warn("LicenceManagerURL was sent null from App.Cloud. Ignoring setting...");
                            return;
                        }

                        AddValueToSaveList(GenerateHKLMPath("Cloud"), "lmu", val);
                    }
                }
                public static int? MaxHashRequestPerConsumer
                {
                    get
                    {
                        object? res = GetValue<int?>(GenerateHKLMPath("Cloud"), "mhrpc");
                        // The as int? cast turns a missing value, or one that failed the cast in
                        // GetValue, into null.
                        return res as int?;
                    }
                    set
                    {
                        int? val = value;
                        if (val == null)
                        {
                            Logger.Warn("MaxHashRequestPerConsumer was sent null from App.Cloud. Ignoring setting...");
                            return;
                        }

                        AddValueToSaveList(GenerateHKLMPath("Cloud"), "mhrpc", val);
                    }
                }
                public static string? MaxFileSizeLimit
                {
                    get
                    {
                        object? res = GetValue<string?>(GenerateHKLMPath("Cloud"), "msl");
                        return res as string;
                    }
                    set
                    {
                        string? val = value;
                        if (StringExtensions.IsNullOrEmpty(val))
                        {
                            Logger.Warn("MaxFileSizeLimit was sent null from App.Cloud. Ignoring setting...");
                            return;
                        }

                        AddValueToSaveList(GenerateHKLMPath("Cloud"), "msl", val);
                    }
                }
                public static int? MaxConcurrentUpload
                {
                    get
                    {
                        object? res = GetValue<int?>(GenerateHKLMPath("Cloud"), "mcu");
                        return res as int?;
                    }
                    set
                    {
                        int? val = value;
                        if (val == null)
                        {
                            Logger.Warn("MaxConcurrentUpload was sent null from App.Cloud. Ignoring setting...");
                            return;
                        }

                        AddValueToSaveList(GenerateHKLMPath("Cloud"), "mcu", val);
                    }
                }
                public static string? GenericStatsURL
                {
                    get
                    {
                        object? res = GetValue<string?>(GenerateHKLMPath("Cloud"), "stats");
                        return res as string;
                    }
                    set
                    {
                        string? val = value;
                        if (StringExtensions.IsNullOrEmpty(val))
                        {
                            Logger.Warn("GenericStatsURL was sent null from App.Cloud. Ignoring setting...");
                            return;
                        }

                        AddValueToSaveList(GenerateHKLMPath("Cloud"), "stats", val);
                    }
                }
                public static bool? IsAllowedErrorReport
                {
                    get
                    {
                        // A tri-state value: null when missing, true only for a stored 1, and
                        // false for any other number.
                        object? res = GetValue<int?>(GenerateHKLMPath("Cloud"), "er");
                        if (res == null)
                            return null;
                        else if ((int)res != 1)
                            return false;
                        else
                            return true;
                    }
                    set
                    {
                        bool? val = value;
                        if (val == null)
                        {
                            Logger.Warn("IsAllowedErrorReport was sent null from App.Cloud. Ignoring setting...");
                            return;
                        }

                        // After the null check, val == true picks 1 for true and 0 for false, and
                        // that int is stored as a DWORD.
                        AddValueToSaveList(GenerateHKLMPath("Cloud"), "er", val == true ? 1 : 0);
                    }
                }
                public static string? ErrorReportURL
                {
                    get
                    {
                        object? res = GetValue<string?>(GenerateHKLMPath("Cloud"), "eru");
                        return res as string;
                    }
                    set
                    {
                        string? val = value;
                        if (StringExtensions.IsNullOrEmpty(val))
                        {
                            Logger.Warn("ErrorReportURL was sent null from App.Cloud. Ignoring setting...");
                            return;
                        }

                        AddValueToSaveList(GenerateHKLMPath("Cloud"), "eru", val);
                    }
                }
                public static int? ConfigPullInterval
                {
                    get
                    {
                        object? res = GetValue<int?>(GenerateHKLMPath("Cloud"), "si");
                        return res as int?;
                    }
                    set
                    {
                        int? val = value;
                        if (val == null)
                        {
                            Logger.Warn("ConfigPullInterval was sent null from App.Cloud. Ignoring setting...");
                            return;
                        }

                        AddValueToSaveList(GenerateHKLMPath("Cloud"), "si", val);
                    }
                }
                public static string? ConnectionCheckURL
                {
                    get
                    {
                        object? res = GetValue<string?>(GenerateHKLMPath("Cloud"), "ccu");
                        return res as string;
                    }
                    set
                    {
                        string? val = value;
                        if (StringExtensions.IsNullOrEmpty(val))
                        {
                            Logger.Warn("ConnectionCheckURL was sent null from App.Cloud. Ignoring setting...");
                            return;
                        }

                        AddValueToSaveList(GenerateHKLMPath("Cloud"), "ccu", val);
                    }
                }
                public static int? DefaultTrialPeriod
                {
                    get
                    {
                        object? res = GetValue<int?>(GenerateHKLMPath("Cloud"), "dtp");
                        return res as int?;
                    }
                    set
                    {
                        int? val = value;
                        if (val == null)
                        {
                            Logger.Warn("DefaultTrialPeriod was sent null from App.Cloud. Ignoring setting...");
                            return;
                        }

                        AddValueToSaveList(GenerateHKLMPath("Cloud"), "dtp", val);
                    }
                }
                public static string? SupportURL
                {
                    get
                    {
                        object? res = GetValue<string?>(GenerateHKLMPath("Cloud"), "fbu");
                        return res as string;
                    }
                    set
                    {
                        string? val = value;
                        if (StringExtensions.IsNullOrEmpty(val))
                        {
                            Logger.Warn("FeedbackURL was sent null from App.Cloud. Ignoring setting...");
                            return;
                        }

                        AddValueToSaveList(GenerateHKLMPath("Cloud"), "fbu", val);
                    }
                }
                public static string? UpdateServerBaseUrl
                {
                    get
                    {
                        object? res = GetValue<string?>(GenerateHKLMPath("Cloud"), "usbu");
                        return res as string;
                    }
                    set
                    {
                        string? val = value;
                        if (StringExtensions.IsNullOrEmpty(val))
                        {
                            Logger.Warn("UpdateServerBaseUrl was sent null from App.Cloud. Ignoring setting...");
                            return;
                        }

                        AddValueToSaveList(GenerateHKLMPath("Cloud"), "usbu", val);
                    }
                }
                #endregion
            }
            public static class Sdk
            {
                public static string UpdateServerDomain
                {
                    // Plain text, or null when missing. The setter skips empty input with a
                    // warning.
                    get => GetValue<string>(GenerateHKLMPath("Sdk"), "usd");
                    set
                    {
                        string? val = value;
                        if (StringExtensions.IsNullOrEmpty(val))
                        {
                            Logger.Warn("UpdateServerDomain was sent null from App.Cloud. Ignoring setting...");
                            return;
                        }

                        AddValueToSaveList(GenerateHKLMPath("Sdk"), "usd", val);
                    }
                }

                #region Antivirus
                public static bool AVLowPriority
                {
                    get
                    {
                        // The AV bool flags default to off: missing gives false, and only a stored
                        // 1 gives true.
                        object? res = GetValue<int?>(GenerateHKLMPath("Sdk"), "avlp");

                        if (res == null)
                            return false;

                        return (int)res == 1;
                    }
                    set
                    {
                        AddValueToSaveList(GenerateHKLMPath("Sdk"), "avlp", value ? 1 : 0);
                    }
                }
                public static bool AVHeuristicScan
                {
                    get
                    {
                        object? res = GetValue<int?>(GenerateHKLMPath("Sdk"), "avhs");

                        if (res == null)
                            return false;

                        return (int)res == 1;
                    }
                    set
                    {
                        AddValueToSaveList(GenerateHKLMPath("Sdk"), "avhs", value ? 1 : 0);
                    }
                }
                public static uint AVMaxFileSize
                {
                    get
                    {
                        // Read as a string and converted. Convert.ToUInt32 turns a null string
                        // into 0, so a missing value reads as 0, which is what Init checks for. A
                        // DWORD-typed value fails the string cast in GetValue and also reads as 0.
                        // Text that is not a number throws out of this getter.
                        return Convert.ToUInt32(GetValue<string>(GenerateHKLMPath("Sdk"), "avmfs"));
                    }
                    set
                    {
                        // A uint is neither int nor long, so Registry.SetValue stores it as string
                        // text through ToString. That matches the string read in the getter:
                        // 52428800u is stored as "52428800".
                        AddValueToSaveList(GenerateHKLMPath("Sdk"), "avmfs", value);
                    }
                }
                public static bool AVRealtimeHeuristicScan
                {
                    get
                    {
                        object? res = GetValue<int?>(GenerateHKLMPath("Sdk"), "avrths");

                        if (res == null)
                            return false;

                        return (int)res == 1;
                    }
                    set
                    {
                        AddValueToSaveList(GenerateHKLMPath("Sdk"), "avrths", value ? 1 : 0);
                    }
                }
                public static uint AVRealtimeMaxFileSize
                {
                    get
                    {
                        // Same string-based storage and conversion as AVMaxFileSize.
                        return Convert.ToUInt32(GetValue<string>(GenerateHKLMPath("Sdk"), "avrtmfs"));
                    }
                    set
                    {
                        AddValueToSaveList(GenerateHKLMPath("Sdk"), "avrtmfs", value);
                    }
                }
                #endregion

                public static int? UpdateInterval
                {
                    get
                    {
                        // Null when missing. The setter skips null input with a warning.
                        object? res = GetValue<int?>(GenerateHKLMPath("Sdk"), "ui");
                        return res as int?;
                    }
                    set
                    {
                        int? val = value;
                        if (val == null)
                        {
                            Logger.Warn("UpdateInterval was sent null from App.Cloud. Ignoring setting...");
                            return;
                        }

                        AddValueToSaveList(GenerateHKLMPath("Sdk"), "ui", val);
                    }
                }
            }
            public static class Update
            {
                public static bool IsForced
                {
                    get
                    {
                        // Defaults to forced: a missing value gives true, and only a stored number
                        // other than 1 gives false.
                        object? res = GetValue<int?>(GenerateHKLMPath("Update"), "IsForced");

                        if (res == null)
                            return true;

                        return (int)res == 1;
                    }
                    set
                    {
                        AddValueToSaveList(GenerateHKLMPath("Update"), "IsForced", value ? 1 : 0);
                    }
                }
                public static string LatestVersion
                {
                    get => GetValue<string>(GenerateHKLMPath("Update"), "LatestVersion");
                    set
                    {
                        string val = value;
                        // LatestVersion, SetupURL and Params all skip null or empty input
                        // silently, without logging.
                        if (StringExtensions.IsNullOrEmpty(val))
                            return;

                        AddValueToSaveList(GenerateHKLMPath("Update"), "LatestVersion", val);
                    }
                }
                public static string? SetupURL
                {
                    get => GetValue<string>(GenerateHKLMPath("Update"), "SetupURL");
                    set
                    {
                        string? val = value;
                        if (StringExtensions.IsNullOrEmpty(val))
                            return;

                        AddValueToSaveList(GenerateHKLMPath("Update"), "SetupURL", val);
                    }
                }
                public static string? SetupMD5
                {
                    get => GetValue<string>(GenerateHKLMPath("Update"), "SetupMD5");
                    set
                    {
                        string? val = value;
                        // Unlike its siblings, this setter stores an empty string for null or
                        // empty input, so the hash can be cleared.
                        if (StringExtensions.IsNullOrEmpty(val))
                            val = string.Empty;

                        AddValueToSaveList(GenerateHKLMPath("Update"), "SetupMD5", val);
                    }
                }
                public static string? Params
                {
                    get => GetValue<string>(GenerateHKLMPath("Update"), "Params");
                    set
                    {
                        string? val = value;
                        if (StringExtensions.IsNullOrEmpty(val))
                            return;

                        AddValueToSaveList(GenerateHKLMPath("Update"), "Params", val);
                    }
                }
            }
        }
        #endregion

        #region Init method
        /// <summary>
        /// When the class is called, check if values are all filled, if not fill with default values and then save.
        /// </summary>
        public static void Init()
        {
            #region Cloud
            // Each check reads the live registry, while each assignment only queues a write. The
            // checks therefore see only values saved earlier, not one another's queued defaults.
            // The single Save at the end persists every queued default, together with anything
            // else that was already waiting in the queue.
            if (StringExtensions.IsNullOrEmpty(Registry.App.Cloud.ConfigURL))
                Registry.App.Cloud.ConfigURL = "https://app-cloud.vendor.example/api/client/settings";

            if (StringExtensions.IsNullOrEmpty(Registry.App.Cloud.FrontEndBaseURL))
                Registry.App.Cloud.FrontEndBaseURL = "https://app-cloud.vendor.example/api/get/scanresult";

            if (StringExtensions.IsNullOrEmpty(Registry.App.Cloud.FileUploadURL))
                Registry.App.Cloud.FileUploadURL = "https://app-cloud.vendor.example/api/scan/start/async";

            if (StringExtensions.IsNullOrEmpty(Registry.App.Cloud.FalsePositiveBaseURL))
                Registry.App.Cloud.FalsePositiveBaseURL = "https://data.vendor.example/api/falsepositive/submit";

            if (StringExtensions.IsNullOrEmpty(Registry.App.Cloud.LicenceManagerURL))
                Registry.App.Cloud.LicenceManagerURL = "https://activation.vendor.example/api/activations/checklicense";

            if (Registry.App.Cloud.MaxHashRequestPerConsumer == null)
                Registry.App.Cloud.MaxHashRequestPerConsumer = 10;

            // 10485760 is 10 × 1024 × 1024, and it is stored as text because this property is a
            // string.
            if (StringExtensions.IsNullOrEmpty(Registry.App.Cloud.MaxFileSizeLimit))
                Registry.App.Cloud.MaxFileSizeLimit = "10485760";

            if (Registry.App.Cloud.MaxConcurrentUpload == null)
                Registry.App.Cloud.MaxConcurrentUpload = 10;

            if (StringExtensions.IsNullOrEmpty(Registry.App.Cloud.GenericStatsURL))
                Registry.App.Cloud.GenericStatsURL = "https://app-cloud.vendor.example/api/stats";

            if (Registry.App.Cloud.IsAllowedErrorReport == null)
                Registry.App.Cloud.IsAllowedErrorReport = true;

            if (StringExtensions.IsNullOrEmpty(Registry.App.Cloud.ErrorReportURL))
                Registry.App.Cloud.ErrorReportURL = "https://errors.vendor.example/api/error/submit";

            if (Registry.App.Cloud.ConfigPullInterval == null)
                Registry.App.Cloud.ConfigPullInterval = 900000;

            if (StringExtensions.IsNullOrEmpty(Registry.App.Cloud.ConnectionCheckURL))
                Registry.App.Cloud.ConnectionCheckURL = "https://www.vendor-site.example/hotspot-detect.html";

            if (Registry.App.Cloud.DefaultTrialPeriod == null)
                Registry.App.Cloud.DefaultTrialPeriod = 15;

            if (StringExtensions.IsNullOrEmpty(Registry.App.Cloud.SupportURL))
                Registry.App.Cloud.SupportURL = "https://vendor-site.example/capi/wamemail.php";

            if (StringExtensions.IsNullOrEmpty(Registry.App.Cloud.UpdateServerBaseUrl))
                Registry.App.Cloud.UpdateServerBaseUrl = "https://update.vendor.example/api/check/";
            #endregion

            #region Sdk
            if (StringExtensions.IsNullOrEmpty(Registry.App.Sdk.UpdateServerDomain))
                Registry.App.Sdk.UpdateServerDomain = "http://sdk-update-server.vendor.example:443";

            // A missing value reads as 0, because a null string converts to 0. 52428800 is 50 ×
            // 1024 × 1024.
            if (Registry.App.Sdk.AVMaxFileSize == 0)
                Registry.App.Sdk.AVMaxFileSize = 52428800u;


            if (Registry.App.Sdk.AVRealtimeMaxFileSize == 0)
                Registry.App.Sdk.AVRealtimeMaxFileSize = 123u;

            if (Registry.App.Sdk.UpdateInterval == null)
                Registry.App.Sdk.UpdateInterval = 900000;
            #endregion

            #region Update
            if (StringExtensions.IsNullOrEmpty(Registry.App.Update.LatestVersion))
                Registry.App.Update.LatestVersion = Shared.Helpers.Utils.GetVersionString();

            if (StringExtensions.IsNullOrEmpty(Registry.App.Update.Params))
                Registry.App.Update.Params = "/VERYSILENT /SUPPRESSMSGBOXES /UPDATED=1";
            #endregion

            #region License
            if (Registry.App.License.LicenseCheckInterval == null)
                Registry.App.License.LicenseCheckInterval = 86400000;

            if (Registry.App.License.LicenseCheckIntervalOnBuy == null)
                Registry.App.License.LicenseCheckIntervalOnBuy = 30000;

            // Stored as the text "1,2,3,7" through the setter's join.
            if (Registry.App.License.LicenseRemainingIntervals.IsNull())
                Registry.App.License.LicenseRemainingIntervals = new int[] { 1, 2, 3, 7 };

            #endregion

            // Without this call none of the defaults above would reach the registry.
            Save();
        }
        #endregion

        #region Private methods
        /// <summary>
        /// Guards _itemsToBeSaved so that queueing and Save cannot interleave across threads.
        /// GetValue and WriteValue do not take it themselves.
        /// </summary>
        private static object _mutex = new object();
        /// <summary>
        /// Pending writes in the order the setters ran. Duplicates are kept, and because Save
        /// writes them in order, the last value queued for a name is the one that ends up stored.
        /// </summary>
        private static readonly List<RegistryInfo> _itemsToBeSaved = new List<RegistryInfo>();

        /// <summary>
        /// Passed as the default to the registry reads, so an absent value comes back as this text.
        /// A stored string equal to "(default)" is treated as absent as well.
        /// </summary>
        private const string DEFAULT_VALUE = "(default)";
        /// <summary>
        /// Writes every queued item while holding the lock, and returns true only if all of the
        /// writes succeeded.
        /// </summary>
        public static bool Save()
        {
            bool saved = true;
            lock (_mutex)
            {
                foreach (var item in _itemsToBeSaved)
                {
                    // &= keeps the loop going after a failure. For example, with three items where
                    // the second fails, the result is true & false & true = false, yet the third
                    // item is still written.
                    saved &= WriteValue(item.KeyName, item.ValueName, item.Value);
                }

                // The queue is cleared even when writes failed, so a failed item is dropped rather
                // than retried at the next Save.
                _itemsToBeSaved.Clear();
            }

            return saved;
        }

        /// <summary>
        /// One queued registry write: the full key path, the value name and the boxed value.
        /// </summary>
        private class RegistryInfo
        {
            public string KeyName { get; set; } = null!;
            public string ValueName { get; set; } = null!;
            public object Value { get; set; } = null!;
        }

        /// <summary>
        /// Reads one value and returns default(T) when the key is missing, the value is absent, the
        /// stored type does not match T, or any exception occurs. It never throws.
        /// </summary>
        private static T GetValue<T>(string keyName, string valueName)
        {
            try
            {
                object? value = null;
                // These two HKLM keys are opened through the 64-bit registry view, so a 32-bit
                // process reads the same keys as a 64-bit one. Every other key goes through
                // Microsoft.Win32.Registry.GetValue with the process's default view. OpenSubKey
                // returns null for a missing key, and the access through regKey! then throws,
                // which the catch below turns into default(T).
                if (keyName == "HKEY_LOCAL_MACHINE\\SOFTWARE\\WSDKGlobalReg")
                {
                    using (RegistryKey regBase = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                    {
                        using (RegistryKey? regKey = regBase.OpenSubKey("SOFTWARE\\WSDKGlobalReg"))
                            value = regKey!.GetValue(valueName, DEFAULT_VALUE);
                    }
                }
                else if (keyName == "HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion")
                {
                    using (RegistryKey regBase = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                    {
                        using (RegistryKey? regKey = regBase.OpenSubKey("SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion"))
                            value = regKey!.GetValue(valueName, DEFAULT_VALUE);
                    }
                }
                else
                    value = Microsoft.Win32.Registry.GetValue(keyName, valueName, DEFAULT_VALUE);

                // Microsoft.Win32.Registry.GetValue returns null when the key itself does not
                // exist, as opposed to only the value being absent.
                if (value == null)
                    return default(T)!;
                else
                {
                    if (value.ToString() == DEFAULT_VALUE)
                        return default(T)!;

                    // This is an unboxing or reference cast: a DWORD comes back as a boxed int and
                    // a REG_SZ as a string. For example, asking for string on a DWORD throws
                    // InvalidCastException, which is logged below and yields default(T). A boxed
                    // int unboxes to int? without trouble.
                    return (T)value;
                }
            }
            catch (Exception ex)
            {
                // Every failure, including a type mismatch, is logged at Fatal level and
                // swallowed.
                Logger.Fatal(ex, "An error occurred while reading registry value. KeyName: {0}, ValueName: {1}", keyName, valueName);
            }
            return default(T)!;
        }

        /// <summary>
        /// Registry.SetValue creates any missing keys along the path and picks the registry type
        /// from the value's runtime type: an int becomes a DWORD and a string becomes REG_SZ. Any
        /// exception is logged and reported as false, which Save then folds into its result.
        /// </summary>
        private static bool WriteValue(string keyName, string valueName, object value)
        {
            try
            {
                Microsoft.Win32.Registry.SetValue(keyName, valueName, value);
                return true;
            }
            catch (Exception ex)
            {
                Logger.Fatal(ex, "An error occurred while setting registry value. KeyName: {0}, ValueName:{1}, Value: {2}", keyName, valueName, value == null ? "" : value);
                return false;
            }
        }

        /// <summary>
        /// Only queues the write, under the same lock that Save takes. A null value is kept as null
        /// here, and Registry.SetValue rejects a null value, so that entry is logged and makes Save
        /// return false.
        /// </summary>
        private static void AddValueToSaveList(string keyName, string valueName, object? value)
        {
            lock (_mutex)
            {
                _itemsToBeSaved.Add(new RegistryInfo()
                {
                    KeyName = keyName,
                    ValueName = valueName,
                    Value = value!
                });
            }
        }

        private static string GenerateHKLMPath(string? subFolder = null)
        {
            // Path.Combine joins the parts with backslashes. For example, with a directory name D
            // and the subfolder "License", the result is HKEY_LOCAL_MACHINE\SOFTWARE\D\License,
            // and with no subfolder it is HKEY_LOCAL_MACHINE\SOFTWARE\D.
            string path = Path.Combine("HKEY_LOCAL_MACHINE\\SOFTWARE", RebrandManager.BrandInfo.DefaultDirName!);
            if (StringExtensions.IsNotNullOrEmpty(subFolder))
            {
                path = Path.Combine(path, subFolder!);
            }

            return path;
        }

        /// <summary>
        /// Wraps AESCrypto.Decrypt so that callers get false instead of an exception. value stays
        /// empty on failure, and both kinds of failure are logged only at Debug level.
        /// </summary>
        private static bool DecryptRegistryKey(string registryValue, out string value)
        {
            value = string.Empty;

            try
            {
                value = AESCrypto.Decrypt(registryValue, GetPwdEncSlt());
            }
            catch (System.Security.Cryptography.CryptographicException ex)
            {
                Logger.Debug(ex, "Registry key is corrupted!");
                return false;
            }
            catch (Exception ex)
            {
                Logger.Debug(ex, "An error occurred while decrypting the registry key");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Every encrypted value in this class uses the text returned here as its AESCrypto key
        /// argument. Changing the literal or the shift leaves previously stored values
        /// undecryptable: the license getters then fall back to Unknown, false or null, while the
        /// proxy Password getter has no such fallback.
        /// </summary>
        private static string GetPwdEncSlt()
        {
            return CaesarUtils.Caesar("<ENCRYPTION_SALT_PLACEHOLDER>", -41);
        }

        #endregion
    }
}
