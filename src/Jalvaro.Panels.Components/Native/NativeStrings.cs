namespace Native
{
    /// <summary>
    /// Window titles and window class names of the media players whose windows the remote tiles
    /// capture. The main player's title is also the name of its process and program.
    /// </summary>
    public static class NativeStrings
    {
        public const string iTunes = "iTunes";
        public const string iTunesMini = "MiniPlayer";
        public const string iTunesClassName = "iTunes";
        public const string WindowsMediaPlayer = "Windows Media Player";
        public const string WindowsMediaPlayerClassName = "WMPlayerApp";
        public const string WindowsMediaPlayerMiniClassName = "WMP Skin Host";
    }
}
