/*
 * Serves font files for a custom CefSharp scheme. The factory returns a new handler for every
 * request, and the handler turns the URL path into a file path relative to the current working
 * directory. It streams that file as font/ttf when it exists and cancels the request otherwise.
 */
using System.IO;
using System;
using CefSharp;
namespace MelriVan
{
    public class FontResourceHandlerFactory : ISchemeHandlerFactory
    {
        public IResourceHandler Create(IBrowser browser, IFrame frame, string schemeName, IRequest request)
        {

            return new FontResourceSchemeHandler();
        }
    }

    public class FontResourceSchemeHandler : ResourceHandler
    {
        public FontResourceSchemeHandler() : base("text/html", null)
        {

        }

        public override CefReturnValue ProcessRequestAsync(IRequest request, ICallback callback)
        {
            Uri uri = new Uri(request.Url);
            // A URL whose path is /fonts/a.ttf yields fonts/a.ttf, resolved against the working
            // directory that Program.Main sets to the app folder.
            var fileName = uri.AbsolutePath.TrimStart('/');
            Debug.WriteLine(fileName);
            if (File.Exists(fileName))
            {
                try
                {
                    Stream = new FileStream(fileName, FileMode.Open, FileAccess.Read);
                    MimeType = "font/ttf";
                }
                catch (Exception)
                {
                }
                // If opening the file throws, the exception is swallowed and the request still
                // continues, with no Stream set.
                callback.Continue();
                return CefReturnValue.Continue;
            }
            else
            {
                callback.Dispose();
                return CefReturnValue.Cancel;
            }

        }
    }
}
