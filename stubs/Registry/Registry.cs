// Stand-in for Windows' registry (Microsoft.Win32.Registry, RegistryKey, RegistryHive, RegistryView):
// only the members the project calls. The store is <LocalApplicationData>/Registry/: a key is a folder
// (its path parts split at '\' and '/'), a value is a file holding one line "dword:<decimal>" or "sz:<text>".
using System;
using System.IO;
using System.Linq;

namespace Microsoft.Win32
{
    public enum RegistryHive { LocalMachine = unchecked((int)0x80000002) }

    public enum RegistryView { Registry64 = 0x0100 }

    public static class Registry
    {
        private static readonly string[] Roots = { "HKEY_LOCAL_MACHINE", "HKEY_CURRENT_USER" };

        // As on Windows: null when the key is absent, defaultValue when only the value is.
        public static object GetValue(string keyName, string valueName, object defaultValue)
        {
            string dir = KeyDir(keyName);
            return Directory.Exists(dir) ? RegistryKey.Read(dir, valueName, defaultValue) : null;
        }

        // As on Windows: an int is stored as a DWORD, anything else as its string; the key is created.
        public static void SetValue(string keyName, string valueName, object value)
        {
            ArgumentNullException.ThrowIfNull(value);
            string dir = KeyDir(keyName);
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, valueName), (value is int i ? "dword:" + i : "sz:" + value) + "\n");
        }

        internal static string KeyDir(string keyName)
        {
            string[] parts = keyName.Split('\\', '/', StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0 || !Roots.Contains(parts[0]))
                throw new ArgumentException("Registry key name must start with a valid base key name.", nameof(keyName));
            return Path.Combine(new[] { Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "Registry" }.Concat(parts).ToArray());
        }
    }

    public sealed class RegistryKey : IDisposable
    {
        private readonly string _dir;

        private RegistryKey(string dir) => _dir = dir;

        // Every view is the same store.
        public static RegistryKey OpenBaseKey(RegistryHive hKey, RegistryView view)
        {
            if (hKey != RegistryHive.LocalMachine)
                throw new ArgumentException("Invalid hive.", nameof(hKey));
            return new RegistryKey(Registry.KeyDir("HKEY_LOCAL_MACHINE"));
        }

        // As on Windows: null when the key is absent.
        public RegistryKey OpenSubKey(string name)
        {
            string dir = Path.Combine(new[] { _dir }.Concat(name.Split('\\', '/', StringSplitOptions.RemoveEmptyEntries)).ToArray());
            return Directory.Exists(dir) ? new RegistryKey(dir) : null;
        }

        public object GetValue(string name, object defaultValue) => Read(_dir, name, defaultValue);

        public void Dispose() { }

        internal static object Read(string dir, string name, object defaultValue)
        {
            string file = Path.Combine(dir, name);
            if (!File.Exists(file))
                return defaultValue;
            string line = File.ReadAllText(file);
            if (line.EndsWith('\n'))
                line = line[..^1];
            if (line.StartsWith("dword:"))
                return int.Parse(line["dword:".Length..]);
            if (line.StartsWith("sz:"))
                return line["sz:".Length..];
            throw new InvalidDataException("Unknown registry value format in " + file);
        }
    }
}
