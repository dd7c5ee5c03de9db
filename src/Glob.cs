using System;
using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace WinLibrarian
{
    /// <summary>
    /// The program's settings, made once on first use. It holds no field of a WPF type, so it
    /// loads wherever the program's data classes do.
    /// </summary>
    public class Glob
    {
        private static Glob _instance;

        public enum FolderIcons { Root, Computer, Library, Folder, Bank, LockedBank, Factory, GrabFolder, Synth, Padlock, Url }

        public static Glob Get()
        {
            if (_instance == null)
            {
                _instance = new Glob();
            }
            return _instance;
        }

        /// <summary>
        /// The upload mode makes the settings before anything else; they are the same in both
        /// modes.
        /// </summary>
        public static void Init(bool uploader)
        {
            Get();
        }

        protected Glob() { }

        /// <summary>
        /// Each icon is a PNG built into the program under Icons, named after its FolderIcons
        /// value.
        /// </summary>
        public ImageSource GetFolderIcon(FolderIcons icon)
        {
            return new BitmapImage(new Uri("pack://application:,,,/Icons/" + icon.ToString() + ".png"));
        }

        // Device geometry: banks A-D of 128 programs
        public int NumProgsPerBank = 128;
        public int NumBanksPerDevice = 4;
        public int SyncTimeoutSeconds = 10;

        // Files shipped in the Resources folder beside the exe
        public string ResourceDirName = "Resources";
        public string InitPatchSyxFileName = "InitPatch.syx";
        public string XmlStaticsFilename = "Statics.xml";
        public string XmlAssetFilename = "Library.nun";

        // The user's copy of the library
        public string XmlAssetDirPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "WinLibrarian");
        public string XmlAssetFullPath
        {
            get { return XmlAssetDirPath + "\\" + XmlAssetFilename; }
        }

        // Element names of the library and statics files
        public string XmlAssetGroupTag = "ASSET_GROUP";
        public string XmlAssetTag = "ASSET";
        public string XmlStaticGenresTag = "GENRES";
        public string XmlGenTag = "GENRE";
        public string XmlStaticCategoriesTag = "CATEGORIES";
        public string XmlCatTag = "CATEGORY";
        public string XmlDeviceAssetAttribute = "Patch";

        // Saving
        public bool AutosaveEnabled = true;
        public bool CheckAutosaveFile = true;
        public bool WriteFileOnExit = true;
        public int AutosaveIntervalSeconds = 300;

        // GUI timings, in milliseconds
        public int TreeTooltipDelay = 1000;
        public int HoverExpandMilliseconds = 800;
        public int ButtonSuspendTimeMs = 300;

        /// <summary>
        /// Node ids and patch uids come from this one generator.
        /// </summary>
        public IndexGen IndexGenerator = new IndexGen();

        public string OnlineHelpUrl = "http://www.synthvendor.example/uk/support/help/";

        /// <summary>
        /// Fields 2, 3 and 4 are the revision, date and time.
        /// </summary>
        public string WinLibVersionString = "WinLibrarian version 1 2026-12-14 12:00:00";
    }
}
