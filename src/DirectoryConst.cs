using Microsoft.Maui.Storage;
using System.IO;

namespace EvnoNex.Resources.Constant
{
    /// <summary>
    /// File structure constants with platform-specific paths
    /// </summary>
    public static class DirectoryConst
    {
        /// <summary>
        /// Directory folder to images
        /// </summary>
        public const string IMAGES_DIRECTORY = "Images";

        /// <summary>
        /// Directory folder for QuestionImages
        /// </summary>
        public const string QUESTION_IMAGES_DIRECTORY = "QuestionImages";

        /// <summary>
        /// Cache directory name
        /// </summary>
        public const string CACHE_DIRECTORY_NAME = "Cache";

        /// <summary>
        /// App data directory name
        /// </summary>
        public const string APP_DATA_DIRECTORY_NAME = "AppData";

        /// <summary>
        /// Directory folder with form templates
        /// </summary>
        public const string TEMPLATE_DIRECTORY = "Templates";

        /// <summary>
        /// Directory folder with filled forms
        /// </summary>
        public const string FILLED_DIRECTORY = "Filled";

        /// <summary>
        /// IPS database filename on device.
        /// </summary>
        public const string IPS_DATABASE_FILENAME = "Inventaire_terrain.ips";

        /// <summary>
        /// IPS database filename in Maui assets.
        /// </summary>
        public const string IPS_DATABASE_ASSET_NAME = "Inventaire_terrain.ips";

        // Static properties for cross-platform paths
        public static readonly string TemplateDirectory = Path.Combine(FileSystem.AppDataDirectory, "EmptyForms");
        public static readonly string FilledDirectory = Path.Combine(FileSystem.AppDataDirectory, "FilledForms");
        public static readonly string AppDataDirectory = FileSystem.AppDataDirectory;
        public static readonly string CacheDirectory = FileSystem.CacheDirectory;
        public static readonly string AppDataImagesDirectory = Path.Combine(FileSystem.AppDataDirectory, IMAGES_DIRECTORY);
        public static readonly string QuestionImagesDirectory = Path.Combine(FileSystem.AppDataDirectory, QUESTION_IMAGES_DIRECTORY);
        public static readonly string IpsDatabasePath = Path.Combine(FileSystem.AppDataDirectory, IPS_DATABASE_FILENAME);
    }
}
