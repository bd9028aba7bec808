using System.Windows.Controls;

namespace Jalvaro.UI
{
    /// <summary>
    /// The tile's top strip: the width and height size menus and the maximize button.
    /// </summary>
    public partial class TileTop : UserControl
    {
        public TileTop()
        {
            InitializeComponent();
        }

        internal void Initialize(TileControl tileControl)
        {
            widthButton.Click += tileControl.OnChangeWidth;
            heightButton.Click += tileControl.OnChangeHeight;
            maximizeButton.Click += tileControl.OnMaximize;
        }
    }
}
