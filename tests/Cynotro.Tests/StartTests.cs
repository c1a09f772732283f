/*
 * Covers the app's startup pieces: the main form loading its page over the localhtml scheme, the
 * localhtml and localimage resource handlers called directly, and log cleanup in
 * DirectoryManager.Init. The handler tests pass minimal request and callback objects to
 * ProcessRequestAsync. They then read the result, mime type and stream off the handler, so no
 * browser page is involved.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.IO;
using System.Linq;
using CefSharp;
using MelriVan;
using MelriVan.unit;
using Xunit;

namespace Cynotro.Tests
{
    public class StartTests
    {
        /// <summary>
        /// Supplies the URL that the handler resolves.
        /// </summary>
        class Request : IRequest
        {
            public string Url { get; set; }
        }

        /// <summary>
        /// The callback does nothing, because each test reads the handler as soon as
        /// ProcessRequestAsync returns.
        /// </summary>
        class Callback : ICallback
        {
            public void Continue() { }
            public void Dispose() { }
        }

        /// <summary>
        /// Returns the handler along with the result so that tests can read its MimeType and
        /// Stream.
        /// </summary>
        static (CefReturnValue, ResourceHandler) Load(ResourceHandler handler, string url)
        {
            return (handler.ProcessRequestAsync(new Request { Url = url }, new Callback()), handler);
        }

        [Fact]
        public void MainFormLoadsThePageThroughTheLocalHtmlScheme()
        {
            using (var window = new Window())
            {
                Assert.Equal("Cynotro NexLinq", window.Form.Text);
                // The logged line records the URL, the mime type and a number.
                Assert.Matches(@"loaded localhtml://app/index.html text/html \d+", window.Output);
                // On startup the page receives three default profile names with index 0 selected.
                Assert.Contains("script: onProfiles([\"Profile 1\",\"Profile 2\",\"Profile 3\"], 0)", window.Output);

                window.Bridge.SetButtonState("Modified", "Send");
                // The button is looked for one level down, among the children of the form's own
                // controls.
                Assert.Contains(window.Form.Controls.OfType<Control>().SelectMany(c => c.Controls.OfType<Button>()), b => b.Text == "Modified");
            }
        }

        [Fact]
        public void ScriptsStylesAndFontsGetTheirMimeTypesAndMissingFilesAreCancelled()
        {
            var (scriptResult, script) = Load(new HtmlResourceSchemeHandler(), "localhtml://app/app.js");
            var (styleResult, style) = Load(new HtmlResourceSchemeHandler(), "localhtml://app/app.css");
            Assert.Equal((CefReturnValue.Continue, "application/x-javascript"), (scriptResult, script.MimeType));
            Assert.Equal((CefReturnValue.Continue, "text/css"), (styleResult, style.MimeType));
            Assert.Equal(CefReturnValue.Cancel, Load(new HtmlResourceSchemeHandler(), "localhtml://app/missing.ttf").Item1);
            Assert.Equal(CefReturnValue.Cancel, Load(new HtmlResourceSchemeHandler(), "localhtml://app/missing.js").Item1);

            // Two requests for one font at once
            File.WriteAllBytes("start-test.ttf", new byte[] { 0, 1, 0, 0 });
            // Both handlers open the same file while the first stream is still open. The second
            // must still return Continue and a 4-byte stream.
            var (_, first) = Load(new HtmlResourceSchemeHandler(), "localhtml://app/start-test.ttf");
            var (secondResult, second) = Load(new HtmlResourceSchemeHandler(), "localhtml://app/start-test.ttf");
            Assert.Equal((CefReturnValue.Continue, "font/ttf", 4L), (secondResult, second.MimeType, second.Stream?.Length));
            // Both streams are closed before the delete so that neither holds the file open.
            first.Stream.Dispose();
            second.Stream.Dispose();
            File.Delete("start-test.ttf");
        }

        [Fact]
        public void LocalImageServesThePngOnlyAfterAnUpdate()
        {
            // Before any UpdateImage call there is no image to serve, so the request is cancelled.
            Assert.Equal(CefReturnValue.Cancel, Load(new ImageResourceHandler(), "localimage://app/screen.png").Item1);

            ImageResourceHandler.UpdateImage(new Bitmap(4, 4));
            var (result, handler) = Load(new ImageResourceHandler(), "localimage://app/screen.png");
            Assert.Equal((CefReturnValue.Continue, "image/png"), (result, handler.MimeType));
            // The stream must begin with the PNG signature.
            Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, new BinaryReader(handler.Stream).ReadBytes(4));
        }

        [Fact]
        public void InitRemovesLogsOlderThanSevenDays()
        {
            // The first Init makes sure LogPath exists before the test files are written there.
            DirectoryManager.Init();
            string old = Path.Combine(DirectoryManager.LogPath, "old-test.log");
            string recent = Path.Combine(DirectoryManager.LogPath, "recent-test.log");
            File.WriteAllText(old, "");
            File.WriteAllText(recent, "");
            // Eight days is past the seven-day limit and six is within it, so only the older file
            // must be removed.
            File.SetLastWriteTime(old, DateTime.Now.AddDays(-8));
            File.SetLastWriteTime(recent, DateTime.Now.AddDays(-6));

            DirectoryManager.Init();

            Assert.False(File.Exists(old));
            Assert.True(File.Exists(recent));
            File.Delete(recent);
        }
    }
}
