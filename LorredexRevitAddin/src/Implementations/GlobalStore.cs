/*
 * Keeps add-in settings as one small text file per key in the app temp directory, named key plus
 * the settings file extension. Reads give null when the file is missing, and the typed properties
 * turn that text into a flag, URL or size, falling back to defaults.
 */
using System;
using System.IO;
using static System.Environment;

using Lorredex.Revit.Models;

namespace Lorredex.Revit.Addin.Implementations
{
    internal class GlobalStore : IGlobalStore
    {
        private const string WEBAPP_IS_DEBUG = "web_app_debug";
        /// <summary>
        /// Only the exact text TRUE enables debug. "true", or "TRUE" followed by a newline, reads
        /// as false.
        /// </summary>
        public bool WebAppIsDebug => Read(WEBAPP_IS_DEBUG) == "TRUE";

        private const string WEBAPP_URL_OVERWRITE = "web_app_url";
        public string WebAppUrlOverwrite => Read(WEBAPP_URL_OVERWRITE);

        private const string WEBAPP_DIALOG_WIDTH = "dialog_width";
        private const int WEBAPP_DIALOG_WIDTH_DEFAULT = 900;
        public int DialogWidth
        {
            get
            {
                // A missing file or text that is not an integer, such as "wide", gives the default
                // 900. Height works the same way with 750.
                if (int.TryParse(Read(WEBAPP_DIALOG_WIDTH), out int result))
                {
                    return result;
                }
                return WEBAPP_DIALOG_WIDTH_DEFAULT;
            }
            set => Write(WEBAPP_DIALOG_WIDTH, value.ToString());
        }

        private const string WEBAPP_DIALOG_HEIGHT = "dialog_height";
        private const int WEBAPP_DIALOG_HEIGHT_DEFAULT = 750;
        public int DialogHeight
        {
            get
            {
                if (int.TryParse(Read(WEBAPP_DIALOG_HEIGHT), out int result))
                {
                    return result;
                }
                return WEBAPP_DIALOG_HEIGHT_DEFAULT;
            }
            set => Write(WEBAPP_DIALOG_HEIGHT, value.ToString());
        }

        private readonly IConstantsProvider constantsProvider;

        public GlobalStore(
            IConstantsProvider constantsProvider
        )
        {
            this.constantsProvider = constantsProvider;
        }

        private string Read(string key)
        {
            var path = BuildPath(key);
            if (!File.Exists(path)) return null;
            return File.ReadAllText(path);
        }

        private void Write(string key, string value)
        {
            File.WriteAllText(BuildPath(key), value);
        }

        private string BuildPath(string key)
        {
            // The directory is created on every read and write, so the first Write cannot fail
            // because the directory is missing.
            Directory.CreateDirectory(constantsProvider.AppTempDirectoryPath);
            return Path.Combine(constantsProvider.AppTempDirectoryPath, key + constantsProvider.AppSettingFilesExtension);
        }
    }
}
