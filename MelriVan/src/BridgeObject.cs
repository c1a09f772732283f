/*
 * Forwards calls to the MainForm it was built with, and exposes the process-wide scale factor.
 * Most methods wrap the form call in Control.Invoke, so the work runs on the thread that owns the
 * form's handle and the caller waits for it to finish. The two update methods skip Invoke and run
 * on the calling thread. PixelRatio.pixelRatio starts at 1 and is read both by GetPixelRatio and
 * by Program.Main when it builds the CEF device scale factor, so a value assigned after
 * Cef.Initialize changes only what GetPixelRatio returns.
 */
using System.Threading.Tasks;
using System.Windows.Forms;

namespace MelriVan
{
    /// <summary>
    /// A single mutable static shared by the whole process; any code can assign it and all later
    /// readers see the new value.
    /// </summary>
    public static class PixelRatio
    {
        //系统缩放比例
        public static float pixelRatio = 1;
    }

    public class BridgeObject
    {
        /// <summary>
        /// Target of every forwarded call; assigned once in the constructor and never replaced.
        /// </summary>
        private MainForm form;

        public BridgeObject(MainForm form)
        {
            this.form = form;
        }

        //获取系统缩放比例
        public float GetPixelRatio()
        {
            return PixelRatio.pixelRatio;
        }

        //切换方案
        public void SetProfile(int index)
        {
            // Invoke blocks until the delegate has run on the UI thread, so an exception thrown by
            // form.SetProfile is rethrown here to the caller; each wrapper below behaves the same
            // way.
            form.Invoke(new MethodInvoker(delegate ()
            {
                form.SetProfile(index);
            }));

        }

        //设置方案名
        public void SetProfileName(int index, string name)
        {
            form.Invoke(new MethodInvoker(delegate ()
            {
                form.SetProfileName(index, name);
            }));
        }

        //模块更改
        public void PortConfigChanged(bool isSafety, string data)
        {
            form.Invoke(new MethodInvoker(delegate ()
            {
                form.PortConfigChanged(isSafety, data);
            }));
        }

        //灯效更改
        public void LedConfigChanged(string data)
        {
            form.Invoke(new MethodInvoker(delegate ()
            {
                form.LedConfigChanged(data);
            }));
        }

        //保存模块数据
        public void SavePortData(int proIndex, bool isSafety, string data)
        {
            form.Invoke(new MethodInvoker(delegate ()
            {
                form.SavePortData(proIndex, isSafety, data);
            }));
        }

        //发送模块数据
        public void SendPortData(bool isSafety, string data)
        {
            form.Invoke(new MethodInvoker(delegate ()
            {
                form.SendPortData(data);
            }));
        }

        //保存LED数据 data=LED模式
        public void SaveLedData(int proIndex, string data)
        {
            form.Invoke(new MethodInvoker(delegate ()
            {
                form.SaveLedData(proIndex, data);
            }));
        }

        //发送LED数据
        public void SendLedData(string data)
        {
            form.Invoke(new MethodInvoker(delegate ()
            {
                form.SendLedData(data);
            }));
        }

        //保存数据 Save|Modified Send|Send
        public void SetButtonState(string saveState, string sendState)
        {
            form.Invoke(new MethodInvoker(delegate ()
            {
                form.SetButtonState(saveState, sendState);
            }));
        }


        //更换当前显卡
        public void SetCurrentGpu(string name)
        {
            form.Invoke(new MethodInvoker(delegate ()
            {
                form.SetCurrentGpu(name);
            }));

        }

        //检查软件更新
        public void CheckSoftwareUpdate()
        {
            // No Invoke here, so the form method runs on whichever thread called the bridge.
            form.CheckSoftwareUpdate();
        }

        //下载软件更新
        public void DownloadUpgradeFile()
        {
            form.DownloadUpgradeFile();
        }

        //示例方法
        public string ShowMessage(string msg)
        {
            form.Invoke(new MethodInvoker(delegate ()
            {
                form.ShowMessage(msg);
            }));
            // This fixed reply is returned only after the form has handled the message, because
            // Invoke waits for the delegate.
            return "C# 已处理";
        }

        //示例异步方法
        public Task<string> AsyncMethod()
        {
            // Returns an already-completed task, so no work is scheduled and awaiting it finishes
            // at once.
            return Task.FromResult("异步结果");
        }
    }
}
