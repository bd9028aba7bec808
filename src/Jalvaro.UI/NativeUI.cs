/*
 * Exposes one shared INativeUI built around the StickyWindowManager singleton, and registers it
 * with InstanceNotify on demand.
 */
using Jalvaro;

namespace Jalvaro.UI {
    public class NativeUI : INativeUI {
        public static readonly NativeUI Instance = new NativeUI();

        public IStickyWindowManager StickyWindowManager { get; private set; }

        private NativeUI() {
            StickyWindowManager = Jalvaro.UI.StickyWindowManager.Instance;
        }

        public static void Initialize() {
            // Registration happens once; later calls, or a previously registered INativeUI, leave
            // the existing entry in place.
            if (InstanceNotify.Instance.Get<INativeUI>() == null)
                InstanceNotify.Instance.Add<INativeUI>(Instance);
        }
    }
}
