/*
 * Gives the UI controllers a common base: OnEvent handles routes from script, and ScriptCall sends
 * calls back through the attached OnScriptCall delegate. The helpers run SDK calls and show error
 * dialogs, logging failures instead of throwing them.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Linq;
using PRIBETIX.Sciter.Objects;
using PRIBETIX.Sciter.Helper;
using PRIBETIX.Shared.Logging;

namespace PRIBETIX.UI.Controller;

public abstract class BaseController : IBaseController
{
    public EventHandler<ScriptCallEventArgs> OnScriptCall;

    public abstract SciterValue OnEvent(string action, SciterValue[] args);

    /// <summary>
    /// Throws when no handler is attached, so OnScriptCall must be set before a controller calls
    /// back into script.
    /// </summary>
    public void ScriptCall(ScriptCallEventArgs args)
    {
        if (OnScriptCall == null)
        {
            throw new Exception("OnScriptCall event is not attached");
        }

        OnScriptCall?.Invoke(this, args);
    }

    protected const string SupportHint = "Please try again. If the problem continues, contact our Technical Support team for assistance.";

    /// <summary>
    /// An exception from sdkCall is logged with the operation name and returned as false, the same
    /// result as a plain false return.
    /// </summary>
    protected static bool TrySdk(Func<bool> sdkCall, string operation)
    {
        try
        {
            return sdkCall();
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "SDK call failed. Operation: {0}", operation);
            return false;
        }
    }

    /// <summary>
    /// items must not be null, since the count check runs outside the try. Each item is
    /// HTML-encoded, with null read as empty, and the items are joined by CRLF. The window is shown
    /// before the error box, and a missing handler is logged rather than thrown.
    /// </summary>
    protected void ShowFailure(string caption, string message, IReadOnlyCollection<string> items)
    {
        if (items.Count == 0)
        {
            return;
        }

        try
        {
            var list = string.Join("\r\n", items.Select(item => WebUtility.HtmlEncode(item ?? string.Empty)));

            ScriptCall(new ScriptCallEventArgs("App.onBroadcastXWndMsg", new SciterValue("show")));
            ScriptCall(new ScriptCallEventArgs("App.onErrorBox", new TrioStringObject<string, string, string>(caption, message, list).ToSciterObject()));
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "Could not show the failure dialog.");
        }
    }
}
