/*
 * Fixed paths and command-line switch names. The SDK paths derive from the program's base folder,
 * and the SDK data paths from the user's local application data folder, all computed once when
 * each nested class is first used.
 */
using System;
using System.IO;

namespace PRIBETIX.Shared {
    public static class Constants {
        public static class App {
            /// <summary>
            /// The folder that holds the program's assemblies; the program makes it the current directory.
            /// </summary>
            public static readonly string BASE_DIRECTORY = AppContext.BaseDirectory;
        }

        public static class Sdk {
            /// <summary>
            /// The SDK, its DLL and its default databases all sit in the sdk folder beside the
            /// program's assemblies.
            /// </summary>
            public static readonly string DIRECTORY = Path.Combine(App.BASE_DIRECTORY, "sdk");
            public static readonly string DLL_PATH = Path.Combine(DIRECTORY, "wsdk-antivirus.dll");
            public static readonly string DATABASE_DIR = Path.Combine(DIRECTORY, "DefaultDatabases");

            /// <summary>
            /// SpecialFolderOption.Create creates the local application data folder if it is
            /// missing; the WSDK folder below it is not created here.
            /// </summary>
            private static readonly string DATA_DIRECTORY = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "WSDK");
            /// <summary>
            /// Both logs share one Logs folder under the WSDK data folder.
            /// </summary>
            public static readonly string LOG_FILE_PATH = Path.Combine(DATA_DIRECTORY, "Logs", "w.log");
            public static readonly string UPDATE_LOG_FILE_PATH = Path.Combine(DATA_DIRECTORY, "Logs", "update.log");
            public static readonly string REPORTS_DIR = Path.Combine(DATA_DIRECTORY, "Reports");
        }
    }

    /// <summary>
    /// The command-line switches of the UI program.
    /// </summary>
    public static class CmdLiterals {
        public const string UNINSTALL = "/UNINSTALL";
        public const string PROXY = "/PROXY";
        public const string SKIPUAC = "/SKIPUAC";
        public const string MINIMIZE = "/MINIMIZE";
        public const string KILLALL = "/KILLALL";
        public const string CHANGELANG = "/CHANGELANG";
        public const string INSTALLER = "/INSTALLER";
        public const string UPDATE = "/UPDATE";
        public const string SCAN = "/SCAN";
        public const string SCHSCAN = "/SCHSCAN";
    }
}
