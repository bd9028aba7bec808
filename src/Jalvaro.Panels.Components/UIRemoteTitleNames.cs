namespace Jalvaro.UI
{
    /// <summary>
    /// The player windows that UIRemoteTitles holds a title and class for.
    /// </summary>
    public enum UIRemoteTitleNames
    {
        iTunes,
        iTunesMini,
        WindowsMediaPlayer,
        WindowsMediaPlayerMini
    }
}
