/*
 * Handles the proxy dialog's "Host.Accepted" script call. It stores the first argument as the
 * proxy user name and the second as the password, saves the registry settings and sets exit code
 * 0. Every other call is reported as unhandled.
 */
using System;
using PRIBETIX.Domain.Config;
using PRIBETIX.Sciter.Objects;

namespace PRIBETIX.UI.Application.Proxy
{
    class EventHub : SciterEventHandler
    {
        protected override bool OnScriptCall(SciterElement se, string name, SciterValue[] args, out SciterValue result)
        {
            result = null;

            if (name == "Host.Accepted")
            {
                PRIBETIX.Domain.Config.Registry.App.Proxy.UserName = args[0].Get(String.Empty);
                PRIBETIX.Domain.Config.Registry.App.Proxy.Password = args[1].Get(String.Empty);
                Registry.Save();
                Program.SetExitCode(0);
                return true;
            }

            return false;
        }
    }
}
