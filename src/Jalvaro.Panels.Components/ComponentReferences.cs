/*
 * A class whose only member is a private constructor that creates one instance each of four UI
 * component types and discards them.
 */
namespace Jalvaro.UI
{
    internal class ComponentReferences
    {
        private ComponentReferences()
        {
            new Jalvaro.UI.Weather.WeatherDetails();
            new Jalvaro.UI.UIComponentCPUMonitor();
            new Jalvaro.UI.iTunesRemoteComponent();
            new Jalvaro.UI.UIComponentExample();
        }
    }
}
