// Stands in for the HTML engine's window and the pages it renders (index.html, dlg/errorbox.htm,
// dlg/proxybox.htm), STANDINS.md section 4: a console page. Each output line goes to stdout at once;
// each stdin line "<call> [<JSON array of args>]" is a script call of the page, "close" closes the window.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PRIBETIX.Sciter.Objects;

namespace PRIBETIX.Sciter
{
    internal static class Page
    {
        private static readonly BlockingCollection<object> Posted = new BlockingCollection<object>();
        private static readonly BlockingCollection<object> Input = new BlockingCollection<object>();
        private static readonly BlockingCollection<object>[] Queues = { Posted, Input };
        private static readonly object EndOfInput = new object();
        private static readonly object OutLock = new object();
        private static int _started;
        private static bool _ended;

        /// <summary>The window created last: the one the loop serves.</summary>
        internal static SciterWindow Window;

        internal static void Write(string line)
        {
            lock (OutLock)
            {
                Console.Out.WriteLine(line);
                Console.Out.Flush();
            }
        }

        internal static void Log(string message) => Console.Error.WriteLine("PRIBETIX.Sciter: " + message);

        internal static void Post(Action action) => Posted.Add(action);

        /// <summary>Starts (once) the reader of stdin and the window-message thread.</summary>
        internal static void Start()
        {
            if (Interlocked.Exchange(ref _started, 1) == 1) return;
            new Thread(() =>
            {
                string line;
                while ((line = Console.In.ReadLine()) != null) Input.Add(line);
                Input.Add(EndOfInput);
            }) { IsBackground = true, Name = "page input" }.Start();
            new Thread(Interop.PInvokeUtils.ReceiveMessages) { IsBackground = true, Name = "window messages" }.Start();
        }

        /// <summary>The message loop: runs posted actions (first) and page calls until "close" or the end of
        /// input (after which only what is already posted runs).</summary>
        internal static void Run()
        {
            Start();
            object item;
            while (_ended ? Posted.TryTake(out item) : BlockingCollection<object>.TakeFromAny(Queues, out item) >= 0)
            {
                if (item == EndOfInput) _ended = true;
                else if (item is Action action) action();
                else if (item is string line && (line = line.Trim()).Length > 0)
                {
                    if (line == "close") return;
                    Call(line);
                }
            }
        }

        private static void Call(string line)
        {
            int space = line.IndexOf(' ');
            string name = space < 0 ? line : line.Substring(0, space);
            SciterValue[] args;
            try
            {
                args = space < 0 ? new SciterValue[0] : ((JArray)Parse(line.Substring(space + 1))).Select(t => new SciterValue(t)).ToArray();
            }
            catch (Exception ex) when (ex is JsonException || ex is InvalidCastException)
            {
                Log("arguments are not a JSON array: " + line);
                return;
            }

            var window = Window;
            if (window?.Handler != null && window.Handler.Call(window.Root, name, args, out var result))
                Write("= " + (result ?? SciterValue.Null));
            else
                Write("! unhandled " + name);
        }

        internal static JToken Parse(string json)
        {
            using var reader = new JsonTextReader(new StringReader(json)) { DateParseHandling = DateParseHandling.None };
            var token = JToken.ReadFrom(reader);
            if (reader.Read()) throw new JsonReaderException("text after the JSON value");
            return token;
        }
    }
}
