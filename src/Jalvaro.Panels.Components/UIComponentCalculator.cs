/*
 * Declares the Calculator UI component and a static holder for one routed command. The component's
 * descriptor is built from fixed resource strings for the display name and description, and the
 * holder creates its command once when the type is first used.
 */
using Jalvaro.Odj;
using System.Windows.Input;

namespace Jalvaro.UI
{
    /// <summary>
    /// The Calculator UI component.
    /// </summary>
    [UIComponentAttribute]
    public class UIComponentCalculator : UIComponentBase<CalculatorControl>
    {
        /// <summary>
        /// Gets the component descriptor
        /// </summary>
        public override UIComponentDescriptor Descriptor
        {
            get
            {
                string cultureName = ComponentInfo.Components.CurrentCulture.Name;

                // A new descriptor is built on each get, so every caller receives its own
                // instance.
                return new UIComponentDescriptor
                (
                    displayName: "Jalvaro.Panels.Components.Resources.UIComponentCalculator.tga",
                    description: "Jalvaro.Panels.Components/UIComponentCalculator"
                );
            }
        }

        public UIComponentCalculator()
        {
            Framework.Sbp();
        }
    }

    #region Command
    public static class CalculatorCommands
    {
        private static RoutedCommand _CalculatorButtonClick;

        public static RoutedCommand CalculatorButtonClick
        {
            get
            {
                return _CalculatorButtonClick;
            }
        }

        static CalculatorCommands()
        {
            Framework.Sbp();
            // The static constructor runs before CalculatorButtonClick is first read, so the
            // getter never returns null and all callers share the same RoutedCommand instance.
            _CalculatorButtonClick = new RoutedCommand();
        }
    }
    #endregion
}
