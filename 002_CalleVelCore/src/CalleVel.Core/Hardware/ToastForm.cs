using System.Drawing;
using Forms = System.Windows.Forms;

namespace CalleVel.Hardware;

/// <summary>右下角置顶提示窗，5 秒后自动关闭；自带 STA 线程与消息循环，任何线程都能调。</summary>
internal static class ToastForm
{
    internal static void ShowNotice(string text)
    {
        var thread = new Thread(() =>
        {
            using var form = new Forms.Form
            {
                FormBorderStyle = Forms.FormBorderStyle.None, ShowInTaskbar = false, TopMost = true,
                StartPosition = Forms.FormStartPosition.Manual, AutoSize = true, AutoSizeMode = Forms.AutoSizeMode.GrowAndShrink,
                BackColor = Color.FromArgb(32, 32, 32), ForeColor = Color.White, Padding = new Forms.Padding(16),
            };
            form.Controls.Add(new Forms.Label { Text = text, AutoSize = true, MaximumSize = new Size(360, 0) });
            form.Load += (_, _) =>
            {
                var area = Forms.Screen.PrimaryScreen!.WorkingArea;
                form.Location = new Point(area.Right - form.Width - 12, area.Bottom - form.Height - 12);
            };
            var timer = new Forms.Timer { Interval = 5000 };
            timer.Tick += (_, _) => form.Close();
            timer.Start();
            Forms.Application.Run(form);
        }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
    }
}
