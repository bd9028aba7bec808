/*
 * Lets ProcessHealthMonitor find the process to watch; a null result means none was found.
 */
using System.Diagnostics;

namespace Jalvaro
{
    public interface IProcessHealthMonitorCallback
    {
        System.Diagnostics.Process FindProcess();
    }
}
