namespace LocaleData
{
    /// <summary>
    /// Named locale sections. The tree ships no locale text, so loading a section does nothing.
    /// </summary>
    public static class LocaleData
    {
        /// <summary>
        /// Any name, null included, is accepted and ignored.
        /// </summary>
        public static void LoadLocale(string name)
        {
        }
    }
}
