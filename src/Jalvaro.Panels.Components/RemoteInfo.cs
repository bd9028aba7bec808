using System;
using System.Collections.Generic;
using Native;

namespace Jalvaro.UI
{
    /// <summary>
    /// Pairs a window title with a window class name so that a tile can recognise its player window
    /// by both values. Both are compared exactly against each window the monitor reports.
    /// </summary>
    public class TitleAndClass
    {
        private Tuple<string, string> m_TitleAndClass;

        /// <summary>
        /// Gets the title of the window.
        /// </summary>
        public string Title { get { return m_TitleAndClass.Item1; } }

        /// <summary>
        /// Gets the class name of the window.
        /// </summary>
        public string ClassName { get { return m_TitleAndClass.Item2; } }

        /// <summary>
        /// Initializes a new instance of the <see cref="TitleAndClass"/> class.
        /// </summary>
        /// <param name="title">The window title.</param>
        /// <param name="className">The window class name.</param>
        public TitleAndClass(string title, string className)
        {
            m_TitleAndClass = new Tuple<string, string>(title, className);
        }
    }

    /// <summary>
    /// Holds the title and class pairs that each remote control tile looks for, keyed by player
    /// kind.
    /// </summary>
    public static class UIRemoteTitles
    {
        /// <summary>
        /// A static list of all the predefined remote control window titles.
        /// </summary>
        public static Dictionary<UIRemoteTitleNames, TitleAndClass> Items;

        /// <summary>
        /// Every key the remote controls read must be added here. A missing key makes their
        /// constructors throw KeyNotFoundException.
        /// </summary>
        static UIRemoteTitles()
        {
            Items = new Dictionary<UIRemoteTitleNames, TitleAndClass>();

            Items.Add(UIRemoteTitleNames.iTunes, new TitleAndClass(NativeStrings.iTunes, NativeStrings.iTunesClassName));
            // The mini player shares the main window's class name, so only the title tells the two
            // apart.
            Items.Add(UIRemoteTitleNames.iTunesMini, new TitleAndClass(NativeStrings.iTunesMini, NativeStrings.iTunesClassName));
            Items.Add(UIRemoteTitleNames.WindowsMediaPlayer, new TitleAndClass(NativeStrings.WindowsMediaPlayer, NativeStrings.WindowsMediaPlayerClassName));
            // This entry reuses the main player's title and differs from it only by class name.
            Items.Add(UIRemoteTitleNames.WindowsMediaPlayerMini, new TitleAndClass(NativeStrings.WindowsMediaPlayer, NativeStrings.WindowsMediaPlayerMiniClassName));
        }
    }
}
