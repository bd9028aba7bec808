// STAND-IN: UIApplication reads some of its strings through the class `LucUI`, which hides them
// from a reader and is not part of these sources. They are not decoded here: each member returns
// its own name (LucUI.I().a returns "a", LucUI.I().S() returns "S"), so the code that uses them runs.
using System.Runtime.CompilerServices;

namespace Jalvaro.UI
{
    internal sealed class LucUI
    {
        private static readonly LucUI instance = new LucUI();

        internal static LucUI I() { return instance; }

        private static string Name([CallerMemberName] string name = null)
        {
            return name;
        }

        internal string a { get { return Name(); } }
        internal string c { get { return Name(); } }
        internal string S() { return Name(); }
    }
}
