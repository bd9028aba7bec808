using System.Windows.Controls;

namespace Jalvaro.UI
{
    /// <summary>
    /// The tile's left strip: remove and, for controls that have settings, the settings button.
    /// </summary>
    public partial class TileLeft : UserControl
    {
        public TileLeft()
        {
            InitializeComponent();
        }

        internal void Initialize(TileControl tileControl)
        {
            removeButton.Click += tileControl.OnRemove;
            settingsButton.Click += tileControl.OnSettings;
        }
    }
}
