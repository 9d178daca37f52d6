/*
 * Script-call handler for the error window: it claims "Host_Closed" as handled with no other
 * action and reports every other call as unhandled.
 */
using PRIBETIX.Sciter.Objects;

namespace PRIBETIX.UI.Application.Error
{
    class EventHub : SciterEventHandler
    {
        protected override bool OnScriptCall(SciterElement se, string name, SciterValue[] args, out SciterValue result)
        {
            result = null;
            if (name == "Host_Closed")
            {
                return true;
            }

            return false;
        }
    }

}
