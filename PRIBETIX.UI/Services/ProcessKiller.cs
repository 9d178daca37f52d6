/*
 * Lets one process make every registered instance of the app exit. All instances share a named
 * global event, each Register call makes sure a background thread waits on it, and
 * KillAllInstances signals it. When the event is signaled, the thread runs the registered handlers
 * and exits the process with code 0.
 */
using System;
using System.Linq;
using System.Threading;
using PRIBETIX.Shared.Logging;
using PRIBETIX.Shared.Helpers;
using System.Security.Principal;

namespace PRIBETIX.UI.Services
{
    public class ProcessKiller
     {
        #region STATIC

        /// <summary>
        /// Manual reset keeps the event signaled after Set, so waiting threads in every process are
        /// released rather than just one.
        /// </summary>
        private static EventWaitHandle _event = Utils.CreateOrOpenGlobalEvent(System.Threading.EventResetMode.ManualReset, 
                                                                                "Global\\87F54F52-1D9C-4A14-B23F-1995A1FBEEFE", true);
        private static Action _handlers = null;
        private static Thread _killerThread = null;

        /// <summary>
        /// Handlers accumulate across calls; the thread starts only on the first call, even when
        /// onKill is null.
        /// </summary>
        public static void Register(Action onKill = null)
        {
            if(onKill != null)
            {
                try
                {
                    _handlers += onKill;
                }
                catch(Exception ex)
                {
                    Logger.Error(ex, "Failed register killAll event! This might be due to trying to register the event from unelevated app while an elevated app is running.");
                    return;
                }
            }

            if(_killerThread == null)
            {
                _killerThread = new Thread(ThreadFunc);
                // Marked as background so this waiting thread does not by itself keep the process
                // alive.
                _killerThread.IsBackground = true;
                _killerThread.Start();
            }
        }

        public static void KillAllInstances()
        {
            _event.Set();
        }

        static void ThreadFunc()
        {
            while(true)
            {
                try
                {
                    if(!_event.WaitOne())
                    {
                        Logger.Info("WaitOne returned false");
                        break;
                    }
                    Logger.Info("Kill event triggered");
                }
                catch(Exception ex)
                {
                    // A failed wait is logged and then treated like a signal: the handlers run and
                    // the process exits.
                    Logger.Fatal(ex, "Wait returned error");
                }

                if(_handlers != null)
                {
                    Logger.Info("Running kill handlers");
                    _handlers.Invoke();
                }
                
                UI.Application.Program.ExitProcess(0);
            }
        }

        #endregion
    }
}
