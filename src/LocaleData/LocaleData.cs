using System.Collections.Generic;

namespace LocaleData
{
    /// <summary>
    /// Named locale sections. The tree ships no locale text, so loading a section only records its name.
    /// </summary>
    public static class LocaleData
    {
        public static HashSet<string> Loaded = new HashSet<string>();

        public static void LoadLocale(string name)
        {
            Loaded.Add(name);
        }
    }
}
