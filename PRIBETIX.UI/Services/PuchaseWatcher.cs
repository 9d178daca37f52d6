/*
 * A static manual-reset event lets one thread wait up to timeout milliseconds for Publish from
 * another; each wait resets the event and reports whether the signal arrived.
 */
using System.Threading;

namespace PRIBETIX.UI.Services
{
    public class PuchaseWatcher
    {
        static ManualResetEvent mutex = new ManualResetEvent(false);

        public static bool WaitOrTimeOut(int timeout)
        {
            bool result = mutex.WaitOne(timeout);
            mutex.Reset();
            return result;
        }

        public static bool Publish()
        {
            return mutex.Set();
        }
    }
}
