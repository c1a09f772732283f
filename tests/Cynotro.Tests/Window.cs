using System;
using System.IO;
using System.Linq;
using CefSharp;
using HidDevices;
using MelriVan;
using MelriVan.unit;

namespace Cynotro.Tests
{
    /// <summary>
    /// A shown MainForm with the stand-in devices and the schemes Program registers, and the
    /// bridge the page calls. What the browser and devices print is kept in Output.
    /// </summary>
    sealed class Window : IDisposable
    {
        static readonly StringWriter output = new StringWriter();
        readonly int mark;

        public StandInDeviceList Devices { get; } = StandInDeviceList.Install();
        public MainForm Form { get; }
        public BridgeObject Bridge { get; }

        static Window()
        {
            Console.SetOut(TextWriter.Synchronized(output));
            DirectoryManager.Init();
        }

        public static string NewProjectPath()
        {
            return DirectoryManager.ProjectPath = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
        }

        public Window(bool keepProjectPath = false)
        {
            if (!keepProjectPath) NewProjectPath();
            var settings = new CefSettings();
            settings.RegisterScheme(new CefCustomScheme { SchemeName = "localhtml", SchemeHandlerFactory = new HtmlResourceHandlerFactory() });
            Cef.Initialize(settings);

            this.mark = output.ToString().Length;
            this.Form = new MainForm();
            this.Form.Show();
            this.Bridge = new BridgeObject(this.Form);
            Wait.Until(() => this.Output.Contains("script: onTimeZones("));
        }

        public string Output => output.ToString().Substring(this.mark);

        /// <summary>
        /// The arguments of the last call of a page function, as the JSON text it was given.
        /// </summary>
        public string LastScript(string function)
        {
            string start = "script: " + function + "(";
            string line = this.Output.Split('\n').Last(l => l.StartsWith(start)).TrimEnd('\r');
            return line.Substring(start.Length, line.Length - start.Length - 1);
        }

        public void Dispose()
        {
            this.Form.Close();
            Cef.Shutdown();
        }
    }
}
