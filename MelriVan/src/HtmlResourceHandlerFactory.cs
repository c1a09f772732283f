/*
 * Handles the localhtml scheme registered in Program.Main. Paths ending in .ttf are served from
 * disk relative to the working directory, as the font handler does. Every other path is looked up
 * as an assembly resource named MelriVan.html.<path>, read as text, re-encoded as UTF-8 and given
 * a MIME type chosen by extension. A path with no matching resource cancels the request.
 */
using CefSharp;
using System;
using System.IO;
using System.Reflection;
using System.Text;

namespace MelriVan
{
    public class HtmlResourceHandlerFactory : ISchemeHandlerFactory
    {
        public IResourceHandler Create(IBrowser browser, IFrame frame, string schemeName, IRequest request)
        {

            return new HtmlResourceSchemeHandler();
        }
    }

    public class HtmlResourceSchemeHandler : ResourceHandler
    {
        public HtmlResourceSchemeHandler() : base("text/html", null)
        {

        }

        // 读取嵌入资源中的HTML内容
        public static string ReadEmbeddedHtml(string fileName)
        {
            // For fileName "index.html" the lookup name becomes "MelriVan.html.index.html".
            Assembly assembly = Assembly.GetExecutingAssembly();

            // 获取资源名称（格式为 命名空间.文件夹路径.文件名）
            string resourceName = $"MelriVan.html.{fileName}";

            // 加载嵌入资源
            using (Stream stream = assembly.GetManifestResourceStream(resourceName))
            {
                // GetManifestResourceStream gives null for an unknown name; returning null tells
                // ProcessRequestAsync to cancel.
                if (stream == null)
                {
                    Debug.WriteLine($"资源 {resourceName} 未找到！");
                    return null;
                }

                // 读取并返回内容
                using (StreamReader reader = new StreamReader(stream))
                {
                    // StreamReader uses a byte-order mark if one is present and otherwise decodes
                    // as UTF-8.
                    return reader.ReadToEnd();
                }
            }
        }

        public override CefReturnValue ProcessRequestAsync(IRequest request, ICallback callback)
        {
            Uri uri = new Uri(request.Url);
            var fileName = uri.AbsolutePath.TrimStart('/');
            Debug.WriteLine(fileName);
            // Font requests skip the embedded-resource lookup entirely and use the same file logic
            // as FontResourceSchemeHandler.
            if (fileName.EndsWith(".ttf"))
            {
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
                    callback.Continue();
                    return CefReturnValue.Continue;
                }
                else
                {
                    callback.Dispose();
                    return CefReturnValue.Cancel;
                }
            }

            var html = ReadEmbeddedHtml(fileName);
            if (html != null)
            {
                // The resource text is turned back into UTF-8 bytes, so the page always receives
                // UTF-8 whatever encoding the reader detected.
                Stream = new MemoryStream(Encoding.UTF8.GetBytes(html));

                // Only .html and .js are matched; anything else, such as style.css or data.json,
                // falls through to text/css.
                if (fileName.EndsWith(".html"))
                {
                    MimeType = "text/html";
                }
                else if (fileName.EndsWith(".js"))
                {
                    MimeType = "application/x-javascript";
                }
                else
                {
                    MimeType = "text/css";
                }

                callback.Continue();
                return CefReturnValue.Continue;
            }
            else
            {
                // A missing resource cancels the request, so the browser gets no body for it.
                callback.Dispose();
                return CefReturnValue.Cancel;
            }
        }
    }
}
