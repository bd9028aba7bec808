using System.Windows;

namespace Jalvaro.UI
{
    /// <summary>
    /// A view that ViewHostWindow hosts: its control, and the configuration its window keeps its
    /// place in.
    /// </summary>
    public interface IView
    {
        ItemContainer Config { get; }
        FrameworkElement Control { get; }
    }
}
