// Stand-in for CefSharp's WinForms browser control (Chromium cannot run here). It loads its
// address through the scheme handler factory registered for that scheme, shows the page's text,
// prints each script it is asked to run, and invokes "name.Method(args)" lines read from standard
// input on the registered JavaScript objects, in place of the page's own calls.
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace CefSharp
{
    public class FrameLoadEndEventArgs : EventArgs
    {
        public string Url { get; }

        public FrameLoadEndEventArgs(string url)
        {
            this.Url = url;
        }
    }

    public class BindingOptions
    {
    }

    /// <summary>
    /// Objects the page may call, by name.
    /// </summary>
    public class JavascriptObjectRepository
    {
        static readonly Dictionary<string, object> objects = new Dictionary<string, object>();
        static Thread reader;

        public void Register(string name, object objectToBind, bool isAsync = false, BindingOptions options = null)
        {
            lock (objects)
            {
                objects[name] = objectToBind;
                // The first Register starts one background reader of standard input shared by
                // every browser, whereas CefSharp exposes the object to the page's JavaScript.
                if (reader == null)
                {
                    reader = new Thread(ReadCalls) { IsBackground = true, Name = "page calls" };
                    reader.Start();
                }
            }
        }

        /// <summary>
        /// Reads "name.Method(arg, ...)" lines, arguments as JSON values, until input ends.
        /// </summary>
        static void ReadCalls()
        {
            string line;
            while ((line = Console.In.ReadLine()) != null)
            {
                Match call = Regex.Match(line.Trim(), @"^(\w+)\.(\w+)\((.*)\)$");
                if (!call.Success) continue;
                try
                {
                    Console.WriteLine("result: " + Invoke(call.Groups[1].Value, call.Groups[2].Value, JArray.Parse("[" + call.Groups[3].Value + "]")));
                }
                catch (Exception ex)
                {
                    Console.WriteLine("error: " + (ex.InnerException ?? ex).Message);
                }
            }
        }

        static object Invoke(string name, string method, JArray args)
        {
            object target;
            lock (objects)
            {
                if (!objects.TryGetValue(name, out target)) throw new ArgumentException(name + " is not registered");
            }
            // The page calls methods in camelCase; either case is taken here.
            MethodInfo info = target.GetType().GetMethods()
                .First(m => string.Equals(m.Name, method, StringComparison.OrdinalIgnoreCase) && m.GetParameters().Length == args.Count);
            object[] values = info.GetParameters().Select((p, i) => args[i].ToObject(p.ParameterType)).ToArray();
            object result = info.Invoke(target, values);
            if (result is Task task)
            {
                task.Wait();
                result = task.GetType().GetProperty("Result")?.GetValue(task);
            }
            return info.ReturnType == typeof(void) ? "undefined" : result;
        }
    }

    namespace WinForms
    {
        public class ChromiumWebBrowser : Control
        {
            readonly RichTextBox page = new RichTextBox { ReadOnly = true, Dock = DockStyle.Fill };

            public string Address { get; }
            public JavascriptObjectRepository JavascriptObjectRepository { get; } = new JavascriptObjectRepository();

            public event EventHandler<FrameLoadEndEventArgs> FrameLoadEnd;

            public ChromiumWebBrowser(string address)
            {
                this.Address = address;
                this.Controls.Add(this.page);
            }

            public void ExecuteScriptAsync(string script)
            {
                // Only prints the script, whereas CefSharp runs it in the page's main frame.
                Console.WriteLine("script: " + script);
            }

            protected override void OnHandleCreated(EventArgs e)
            {
                base.OnHandleCreated(e);
                // The load runs after the handle exists, on the control's own thread, so
                // FrameLoadEnd is raised there, whereas CefSharp raises it on a CEF thread.
                this.BeginInvoke(new Action(this.Load));
            }

            /// <summary>
            /// Loads the address through its scheme's factory: Create, ProcessRequestAsync, Stream.
            /// </summary>
            void Load()
            {
                try
                {
                    var request = new Request(this.Address);
                    var handler = (ResourceHandler)Cef.FactoryFor(new Uri(this.Address).Scheme)
                        .Create(null, null, new Uri(this.Address).Scheme, request);
                    var callback = new Callback();
                    if (handler.ProcessRequestAsync(request, callback) == CefReturnValue.Continue && callback.Continued)
                    {
                        byte[] bytes;
                        using (var memory = new MemoryStream())
                        {
                            handler.Stream.CopyTo(memory);
                            bytes = memory.ToArray();
                        }
                        Console.WriteLine($"loaded {this.Address} {handler.MimeType} {bytes.Length}");
                        this.page.Text = Encoding.UTF8.GetString(bytes);
                        this.FrameLoadEnd?.Invoke(this, new FrameLoadEndEventArgs(this.Address));
                        return;
                    }
                }
                catch (Exception)
                {
                }
                Console.WriteLine($"load failed {this.Address}");
            }

            class Request : IRequest
            {
                public string Url { get; }

                public Request(string url)
                {
                    this.Url = url;
                }
            }

            class Callback : ICallback
            {
                public bool Continued { get; private set; }

                public void Continue()
                {
                    this.Continued = true;
                }

                public void Dispose()
                {
                }
            }
        }
    }
}
