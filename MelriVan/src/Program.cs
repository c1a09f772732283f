/*
 * Starts the app as a single instance guarded by a named mutex. The first instance sets its
 * working directory and shows InitForm as a splash. While the splash is up it configures CEF with
 * the localhtml and localimage schemes and initializes it, then runs MainForm until that closes
 * and shuts CEF down. A later instance looks for the running window by title, brings it forward
 * and exits.
 */
using CefSharp;
using CefSharp.WinForms;
using MelriVan.unit;
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace MelriVan
{
    static class Program
    {
        [DllImport("user32.dll", SetLastError = true)]
        private static extern IntPtr FindWindow(string lpClassName, string lpWindowName);

        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        static extern int ShowWindow(IntPtr hwnd, int nCmdShow);


        [DllImport("user32.dll")]
        static extern void SwitchToThisWindow(IntPtr hWnd, bool fAltTab);



        /// <summary>
        /// Created with initiallyOwned true in the static initializer, before Main runs. In the
        /// first process the main thread already owns it, so WaitOne returns true. If another
        /// process holds it, ownership is not granted and the zero-timeout WaitOne returns false.
        /// </summary>
        private static Mutex mutex = new Mutex(true, "MelriVan");

        [STAThread]
        static void Main()
        {
            // Must come before the first log line, because Debug.WriteLine appends to a file under
            // DirectoryManager.LogPath.
            DirectoryManager.Init();
            Debug.WriteLine("----------------APP STATR----------------");
            try
            {
                // 检查互斥体是否存在
                if (mutex.WaitOne(TimeSpan.Zero, true))
                {

                    Debug.WriteLine("open app!");

                    // 设置当前工作目录为程序运行的基础目录
                    try
                    {
                        // Relative paths used later, such as the .ttf files the scheme handlers
                        // open, resolve against this folder even when the app is launched with
                        // another start directory. An IOException is only logged, and the app
                        // keeps its original directory.
                        Directory.SetCurrentDirectory(AppDomain.CurrentDomain.BaseDirectory);
                        Debug.WriteLine("Current Directory：" + Environment.CurrentDirectory);
                    }
                    catch (IOException e)
                    {
                        Debug.WriteLine("无法更改目录: " + e.Message);
                    }

                    Application.EnableVisualStyles();
                    Application.SetCompatibleTextRenderingDefault(false);

                    InitForm initForm = new InitForm();
                    initForm.Show();


                    // 设置CefSharp
                    CefSettings settings = new CefSettings();
                    settings.BrowserSubprocessPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "CefSharp.BrowserSubprocess.exe");
                    settings.CachePath = $"{Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData)}\\Cynotro\\Cache";
                    settings.MultiThreadedMessageLoop = true;
                    // The scale factor is read once here, so for pixelRatio 1.5 CEF starts with
                    // force-device-scale-factor 1.5, and later changes to the field do not reach
                    // CEF.
                    settings.CefCommandLineArgs.Add("force-device-scale-factor", $"{PixelRatio.pixelRatio}");

                    settings.CefCommandLineArgs.Add("disable-web-security", "1");
                    settings.CefCommandLineArgs.Add("allow-file-access-from-files", "1");
                    settings.CefCommandLineArgs.Add("disable-renderer-backgrounding", "1"); // 禁用渲染器后台化
                    settings.CefCommandLineArgs.Add("disable-gpu-vsync", "1");

                    settings.WindowlessRenderingEnabled = true;


                    // Schemes are part of the settings object consumed by Cef.Initialize, so they
                    // have to be registered before that call.
                    settings.RegisterScheme(new CefCustomScheme
                    {
                        SchemeName = "localhtml",
                        SchemeHandlerFactory = new HtmlResourceHandlerFactory(),
                        IsCorsEnabled = true
                    });

                    settings.RegisterScheme(new CefCustomScheme
                    {
                        SchemeName = "localimage",
                        SchemeHandlerFactory = new ImageResourceHandlerFactory(),
                        IsCorsEnabled = true
                    });

                    Cef.Initialize(settings);

                    // 启用文件并发，否则会阻塞
                    CefSharpSettings.ConcurrentTaskExecution = true;

                    // Writes a marker to error.log in the AppData root, a file separate from the
                    // Debug log.
                    File.AppendAllText(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\error.log", "初始化cef完成\n");

                    // The splash is closed only after CEF initialization returns, so it stays
                    // visible for the whole setup.
                    initForm.Close();
                    initForm.Dispose();
                    // Application.Run blocks until MainForm closes, and Cef.Shutdown then runs on
                    // this same thread.
                    Application.Run(new MainForm());


                    // 确保在程序退出时关闭CefSharp
                    Cef.Shutdown();
                }
                else
                {
                    // 应用程序已经运行
                    Debug.WriteLine("APP is running! open mainwindow");

                    // Exact title match; if no window is found, for example while the first
                    // instance is still initializing, this process falls through and Main returns
                    // without showing anything.
                    IntPtr p = FindWindow(null, "Cynotro NexLinq");

                    if (p != IntPtr.Zero)
                    {
                        // 1 is SW_SHOWNORMAL, which restores a minimized window before it is
                        // switched to.
                        ShowWindow(p, 1);
                        SwitchToThisWindow(p, true);
                        Thread.Sleep(300);
                        Environment.Exit(1);
                    }
                }
            }
            catch (Exception e)
            {
                // Any exception from setup, CEF initialization or the message loop is only logged,
                // and Main then returns.
                Debug.WriteLine(e.Message);
            }

        }
    }
}
