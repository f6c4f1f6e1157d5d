// Stand-in for the maker's translatorlibrary (not served): translates a UI text through a table for the UI language.
// The table is the file named by MITETIA_TRANSLATIONS (lines "English text=Translated text"); without it texts stay as they are.
using System;
using System.Collections.Generic;
using System.IO;

namespace translatorlibrary
{
    public class translator
    {
        private readonly Dictionary<string, string> table = new Dictionary<string, string>();

        public translator()
        {
            string file = Environment.GetEnvironmentVariable("MITETIA_TRANSLATIONS");
            if (string.IsNullOrEmpty(file) || !File.Exists(file)) return;
            foreach (string line in File.ReadAllLines(file))
            {
                int split = line.IndexOf('=');
                if (split > 0) table[line.Substring(0, split)] = line.Substring(split + 1);
            }
        }

        public void Translate(ref string text)
        {
            if (text != null && table.TryGetValue(text, out string translated)) text = translated;
        }
    }
}
