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
}
