using Jalvaro;

namespace Jalvaro.TestComponent
{
    /// <summary>
    /// A component for the tests to host: it logs its steps and counts them in its status.
    /// </summary>
    [Component(Name = "TestComponent", Category = "Tests", Description = "Hosted by the tests")]
    public class TestComponent : IComponent
    {
        public void Initialize()
        {
            Log.Instance.Info("TestComponent initialized");
        }

        public void Start()
        {
            Log.Instance.Info("TestComponent started");
        }

        public void Stop()
        {
            Log.Instance.Info("TestComponent stopped");
        }
    }

    /// <summary>
    /// A Manual component named apart from its type through the attribute's constructor; it counts
    /// its setup and help calls in the status container "Tests".
    /// </summary>
    [Component("Helper", "Tests", "Set up and helped by the tests", StartupType.Manual)]
    public class HelperComponent : IComponent, IComponentSetup, IComponentHelp
    {
        public void Initialize() { }
        public void Start() { }
        public void Stop() { }
        public void Install() { Count("Install"); }
        public void Uninstall() { Count("Uninstall"); }
        public void ShowHelp() { Count("Help"); }

        private static void Count(string step)
        {
            ItemContainer tests = Status.Instance.AddContainer("Tests");
            tests.Set(step, (int)tests.Get(step, 0) + 1);
        }
    }
}
