using System;
using System.IO;

namespace CyvaNex
{
    /// <summary>
    /// The app's folders under its roaming AppData folder, the one config.json is read from.
    /// </summary>
    class Config
    {
        internal static Config Instance { get; } = new Config();

        /// <summary>
        /// The log folder, created when missing.
        /// </summary>
        internal string PathLogs
        {
            get
            {
                string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ZALDENEX-App", "Logs");
                Directory.CreateDirectory(path);
                return path;
            }
        }
    }
}
