/*
 * Serves the most recently supplied bitmap as a PNG to CefSharp scheme requests. The factory makes
 * a new handler for every request, but the encoded image lives in a static field shared under a
 * lock. UpdateImage can therefore be called from any thread, and later requests see the newest
 * frame. Requests that arrive before the first update are cancelled.
 */
using System.IO;
using System.Drawing;
using System.Drawing.Imaging;
using CefSharp;

namespace MelriVan.unit
{
    public class ImageResourceHandlerFactory : ISchemeHandlerFactory
    {
        public IResourceHandler Create(IBrowser browser, IFrame frame, string schemeName, IRequest request)
        {
            // 返回 ImageResourceHandler 处理 CefSharp 请求图像
            return new ImageResourceHandler();
        }
    }

    public class ImageResourceHandler : ResourceHandler
    {
        private static byte[] _imageData; // 用于存储更新的图像数据
        private static readonly object _lock = new object(); // 线程同步锁

        public ImageResourceHandler() : base("text/html", null)
        {
        }

        public static void UpdateImage(Bitmap bitmap)
        {
            lock (_lock) // 确保线程安全
            {
                using (MemoryStream ms = new MemoryStream())
                {
                    bitmap.Save(ms, ImageFormat.Png); // 将 Bitmap 保存到内存流中
                    // Replacing the array reference instead of writing into it leaves streams
                    // already handed to earlier requests reading their own snapshot.
                    _imageData = ms.ToArray();   // 转换为字节数组
                }
            }
        }

        // 处理请求并返回图像数据
        public override CefReturnValue ProcessRequestAsync(IRequest request, ICallback callback)
        {
            Debug.WriteLine(request.Url);

            // 设置响应头，允许跨域请求
            Headers.Add("Access-Control-Allow-Origin", "*"); // 允许所有域名访问
            // Disabling caching makes the browser fetch the image again on each request instead of
            // reusing a stale frame.
            Headers.Add("Cache-Control", "no-cache"); // 禁止缓存
            lock (_lock)
            {
                if (_imageData != null)
                {
                    // 提供更新的图像数据
                    Stream = new MemoryStream(_imageData);
                    this.MimeType = "image/png"; // 动态生成的图像 MIME 类型
                    callback.Continue();
                    return CefReturnValue.Continue;
                }
            }

            // 如果图像数据为空，拒绝请求
            callback.Dispose();
            return CefReturnValue.Cancel;
        }
    }
}
