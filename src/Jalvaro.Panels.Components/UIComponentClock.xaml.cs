using System;
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

namespace Jalvaro.UI
{
    public partial class ClockControl : IComponentConnector
    {
        internal Grid initialView;
        internal TextBlock dateTimeTextBlock;
        internal Grid mediumView;
        internal Viewbox ViewBox;
        internal TextBlock timeTextBlock;
        internal TextBlock ampmTextBlock;
        internal TextBlock dateTextBlock;

        private Boolean _contentLoaded;

        [GeneratedCode("PresentationBuildTasks", "4.0.0.0")]
        [DebuggerNonUserCode]
        public void InitializeComponent()
        {
            if (_contentLoaded)
            {
                return;
            }
            _contentLoaded = true;
            Uri resourceLocator = new Uri("/Jalvaro.Panels.Components;component/Clock/Clock.xaml", UriKind.Relative);
            Application.LoadComponent(this, resourceLocator);
        }

        [GeneratedCode("PresentationBuildTasks", "4.0.0.0")]
        [EditorBrowsable(EditorBrowsableState.Never)]
        [DebuggerNonUserCode]
        void IComponentConnector.Connect(Int32 connectionId, Object target)
        {
            if (connectionId == 1)
            {
                initialView = (Grid)target;
                return;
            }
            if (connectionId == 2)
            {
                dateTimeTextBlock = (TextBlock)target;
                return;
            }
            if (connectionId == 3)
            {
                mediumView = (Grid)target;
                return;
            }
            if (connectionId == 4)
            {
                ViewBox = (Viewbox)target;
                return;
            }
            if (connectionId == 5)
            {
                timeTextBlock = (TextBlock)target;
                return;
            }
            if (connectionId == 6)
            {
                ampmTextBlock = (TextBlock)target;
                return;
            }
            if (connectionId != 7)
            {
                _contentLoaded = true;
                return;
            }
            dateTextBlock = (TextBlock)target;
        }
    }
}
