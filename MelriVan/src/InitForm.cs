/*
 * Builds a small borderless splash, centred on screen, kept out of the taskbar and filled by one
 * centred white label, and while doing so records the screen's horizontal DPI divided by 96 in
 * PixelRatio.pixelRatio.
 */
using System.Drawing;
using System.Windows.Forms;

namespace MelriVan
{
    /// <summary>
    /// Splash shown while the browser starts.
    /// </summary>
    public class InitForm : Form
    {
        public InitForm()
        {
            this.Text = "Cynotro NexLinq";
            this.FormBorderStyle = FormBorderStyle.None;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.ShowInTaskbar = false;
            this.Size = new Size(360, 120);
            this.BackColor = Color.FromArgb(24, 24, 28);
            this.Controls.Add(new Label
            {
                Text = "Cynotro NexLinq\nStarting...",
                ForeColor = Color.White,
                Font = new Font(FontFamily.GenericSansSerif, 14),
                TextAlign = ContentAlignment.MiddleCenter,
                Dock = DockStyle.Fill
            });

            // The browser is scaled by the screen's DPI
            using (Graphics graphics = this.CreateGraphics())
            {
                // At 144 DPI this gives 1.5, and at 96 DPI it gives 1.
                PixelRatio.pixelRatio = graphics.DpiX / 96f;
            }
        }
    }
}
