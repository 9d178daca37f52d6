/*
 * Controller contract that returns a value for a named action and handles script calls.
 */
using PRIBETIX.Sciter.Helper;
using PRIBETIX.Sciter.Objects;

namespace PRIBETIX.UI.Controller
{
    public interface IBaseController
    {
        SciterValue OnEvent(string action, SciterValue[] args);

        void ScriptCall(ScriptCallEventArgs args);
    }
}
