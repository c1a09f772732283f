// Stand-in for the CefSharp browser engine (Chromium cannot run here): only the members the
// program calls, under CefSharp's own names. Pages are loaded through the registered scheme
// handler factories; nothing is rendered.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;

namespace CefSharp
{
    public enum CefReturnValue
    {
        Cancel = 0,
        Continue = 1,
        ContinueAsync = 2
    }

    public interface IBrowser
    {
    }

    public interface IFrame
    {
    }

    public interface IRequest
    {
        string Url { get; }
    }

    public interface ICallback : IDisposable
    {
        void Continue();
    }

    public interface IResourceHandler : IDisposable
    {
    }

    public interface ISchemeHandlerFactory
    {
        IResourceHandler Create(IBrowser browser, IFrame frame, string schemeName, IRequest request);
    }

    /// <summary>
    /// A handler that answers with a stream of the given mime type.
    /// </summary>
    public class ResourceHandler : IResourceHandler
    {
        public Stream Stream { get; set; }
        public string MimeType { get; set; }
        public NameValueCollection Headers { get; } = new NameValueCollection();

        public ResourceHandler(string mimeType, Stream stream)
        {
            this.MimeType = mimeType;
            this.Stream = stream;
        }

        public virtual CefReturnValue ProcessRequestAsync(IRequest request, ICallback callback)
        {
            callback.Continue();
            return CefReturnValue.Continue;
        }

        public virtual void Dispose()
        {
            this.Stream?.Dispose();
        }
    }

    public class CefCustomScheme
    {
        public string SchemeName { get; set; }
        public ISchemeHandlerFactory SchemeHandlerFactory { get; set; }
        public bool IsCorsEnabled { get; set; }
    }

    public class CefSettings
    {
        public string BrowserSubprocessPath { get; set; }
        public string CachePath { get; set; }
        public bool MultiThreadedMessageLoop { get; set; }
        public bool WindowlessRenderingEnabled { get; set; }
        public IDictionary<string, string> CefCommandLineArgs { get; } = new Dictionary<string, string>();
        internal List<CefCustomScheme> Schemes { get; } = new List<CefCustomScheme>();

        public void RegisterScheme(CefCustomScheme scheme)
        {
            this.Schemes.Add(scheme);
        }
    }

    public static class CefSharpSettings
    {
        public static bool ConcurrentTaskExecution { get; set; }
    }

    public static class Cef
    {
        static readonly Dictionary<string, ISchemeHandlerFactory> factories = new Dictionary<string, ISchemeHandlerFactory>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Only records each registered scheme's factory and always returns true, whereas
        /// CefSharp's Initialize starts the Chromium engine.
        /// </summary>
        public static bool Initialize(CefSettings settings)
        {
            lock (factories)
            {
                foreach (var scheme in settings.Schemes)
                {
                    factories[scheme.SchemeName] = scheme.SchemeHandlerFactory;
                }
            }
            return true;
        }

        /// <summary>
        /// Only forgets the factories, whereas CefSharp's Shutdown closes the engine.
        /// </summary>
        public static void Shutdown()
        {
            lock (factories)
            {
                factories.Clear();
            }
        }

        internal static ISchemeHandlerFactory FactoryFor(string scheme)
        {
            lock (factories)
            {
                factories.TryGetValue(scheme, out var factory);
                return factory;
            }
        }
    }
}
