namespace Win32
{
    /// <summary>
    /// Names of the fonts Windows uses for its own text.
    /// </summary>
    public static class SystemFonts
    {
        /// <summary>
        /// The family of the font of message boxes.
        /// </summary>
        public static string MessageFontFamilyName
        {
            get { return System.Windows.SystemFonts.MessageFontFamily.Source; }
        }
    }
}
