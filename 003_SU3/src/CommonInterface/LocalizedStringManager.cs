using System;
using System.IO;
using System.Reflection;

namespace CommonInterface
{
    /// <summary>
    /// The launcher's language-file reader, shared by the engine and the installer, which also
    /// load a language's file by its code from the Language folder beside the program.
    /// </summary>
    public class LocalizedStringManager : MediaLauncher.LocalizedStringManager
    {
        private static readonly LocalizedStringManager _instance = new LocalizedStringManager();

        public static new LocalizedStringManager Instance
        {
            get { return _instance; }
        }

        protected LocalizedStringManager()
        {
        }

        /// <summary>
        /// Loads Language/&lt;lang&gt;.mlf, or Language/eng.mlf when that language has no file.
        /// </summary>
        public void LoadMultilingualResource(string lang)
        {
            string folder = Path.Combine(Path.GetDirectoryName(new Uri(Assembly.GetExecutingAssembly().CodeBase).LocalPath), "Language");
            string path = Path.Combine(folder, (lang ?? string.Empty).ToLowerInvariant() + ".mlf");
            if (!File.Exists(path))
            {
                path = Path.Combine(folder, "eng.mlf");
            }

            using (FileStream stream = File.OpenRead(path))
            {
                Load(stream);
            }
        }
    }
}
