// STAND-IN: ViewHostWindow derives from ModernWindow of the FirstFloor.ModernUI library, which no
// package registry serves. This small assembly holds a plain Window in its place, under the same
// name and XAML namespace, so the window builds and opens as an ordinary WPF window.
using System.Windows;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://firstfloorsoftware.com/ModernUI", "FirstFloor.ModernUI.Windows.Controls")]

namespace FirstFloor.ModernUI.Windows.Controls
{
    public class ModernWindow : Window
    {
    }
}
