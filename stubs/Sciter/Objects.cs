// Stands in for the HTML engine's objects (SciterValue, SciterElement, SciterEventHandler, SciterWindow,
// BaseHost), STANDINS.md section 4: a SciterValue holds a JSON value; the window is the console page (Page.cs).
using System;
using System.Linq;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PRIBETIX.Sciter.Interop;

namespace PRIBETIX.Sciter.Objects
{
    public class SciterValue
    {
        public static readonly SciterValue Null = new SciterValue(JValue.CreateNull());

        internal readonly JToken Token;

        internal SciterValue(JToken token) => Token = token ?? JValue.CreateNull();

        public SciterValue(string value) : this(new JValue(value)) { }

        public SciterValue(bool value) : this(new JValue(value)) { }

        public override string ToString() => Token.ToString(Formatting.None);
    }

    /// <summary>
    /// Reading a value: the default where it holds another type, or where there is no value at all, as
    /// CallFunction's answer (the page stand-in answers no questions).
    /// </summary>
    public static class SciterValueExtensions
    {
        public static string Get(this SciterValue value, string defaultValue) => value?.Token.Type == JTokenType.String ? (string)value.Token : defaultValue;

        public static bool Get(this SciterValue value, bool defaultValue) => value?.Token.Type == JTokenType.Boolean ? (bool)value.Token : defaultValue;
    }

    /// <summary>An element of the page; a script call comes from the page's root.</summary>
    public class SciterElement
    {
        internal SciterElement() { }
    }

    public abstract class SciterEventHandler
    {
        protected virtual bool OnScriptCall(SciterElement se, string name, SciterValue[] args, out SciterValue result)
        {
            result = null;
            return false;
        }

        internal bool Call(SciterElement se, string name, SciterValue[] args, out SciterValue result) => OnScriptCall(se, name, args, out result);
    }

    public class SciterWindow
    {
        private static long _lastHandle;

        public IntPtr _hwnd;

        internal SciterEventHandler Handler;

        internal readonly SciterElement Root = new SciterElement();

        public string Title { get; set; }

        /// <summary>The console page has no size; the window becomes the one the message loop serves.</summary>
        public void CreateMainWindow(int width, int height, SciterXDef.SCITER_CREATE_WINDOW_FLAGS flags)
        {
            _hwnd = (IntPtr)Interlocked.Increment(ref _lastHandle);
            Page.Window = this;
            Page.Start();
        }

        /// <summary>Nothing to center on a console.</summary>
        public void CenterTopLevelWindow() { }

        public void Show(bool show) => Page.Write((show ? "show " : "hide ") + Title);
    }

    public class BaseHost
    {
        protected SciterWindow Wnd { get; private set; }

        protected void Setup(SciterWindow wnd) => Wnd = wnd;

        protected void AttachEventHub(SciterEventHandler evh) => Wnd.Handler = evh;

        protected void SetupPage(string page) => Page.Write("page " + page);

        /// <summary>Prints the call; the page stand-in answers no questions, so the result is null.</summary>
        public SciterValue CallFunction(string name, params SciterValue[] args)
        {
            Page.Write(name + " " + new JArray(args.Select(a => (a ?? SciterValue.Null).Token)).ToString(Formatting.None));
            return null;
        }

        /// <summary>Runs the action on the message loop's thread.</summary>
        protected void InvokePost(Action action) => Page.Post(action);
    }
}
