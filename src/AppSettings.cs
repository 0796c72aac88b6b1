using System;
using System.IO;
using System.Web.Script.Serialization;

namespace QuickCast
{
    /// <summary>
    /// User settings, saved as JSON in %LocalAppData%\QuickCast\settings.json.
    /// </summary>
    public sealed class AppSettings
    {
        public const string DefaultTemplate = "-autoreconnect ID:{pin} -repeater {host}:{port} -run";
        public const string DefaultServiceType = "_vncrepeater._tcp.local.";

        public string WinVncPath { get; set; } = string.Empty;
        public string ServiceType { get; set; } = DefaultServiceType;
        public string CommandTemplate { get; set; } = DefaultTemplate;

        /// <summary>The repeater the session attaches to - <c>host</c> or <c>host:port</c>. Port 5500 is assumed when omitted.</summary>
        public string Repeater { get; set; } = string.Empty;

        private static string FilePath
        {
            get
            {
                return Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "QuickCast", "settings.json");
            }
        }

        /// <summary>
        /// Any read or parse failure, including the missing file on a first run, yields defaults
        /// rather than an error.
        /// </summary>
        public static AppSettings Load()
        {
            try
            {
                var json = File.ReadAllText(FilePath);
                // Properties absent from the JSON keep their initializers, and a literal null
                // document falls back to a fresh instance.
                return new JavaScriptSerializer().Deserialize<AppSettings>(json) ?? new AppSettings();
            }
            catch
            {
                return new AppSettings();
            }
        }

        public void Save()
        {
            try
            {
                // Creates the QuickCast folder on the first save and does nothing if it already
                // exists.
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
                File.WriteAllText(FilePath, new JavaScriptSerializer().Serialize(this));
            }
            catch
            {
                // The settings file is a convenience; a read-only profile should not surface as an error.
            }
        }
    }
}
