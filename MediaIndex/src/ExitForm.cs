/*
 * Small fixed dialog that shows the program name and the longest wait in seconds; a timeout of 30
 * shows 30 in the label. ControlBox is false, so the title bar has no close button, and whatever
 * shows this form must close it.
 */
using System.Drawing;
using System.Windows.Forms;

namespace MediaIndex
{
    /// <summary>
    /// 終了を待つ間 (最長 timeout 秒) に出す画面
    /// </summary>
    class ExitForm : Form
    {
        public ExitForm(int timeout)
        {
            this.Text = Program.Name;
            this.ClientSize = new Size(320, 60);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.ControlBox = false;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Controls.Add(new Label {
                Text = "{0} を終了しています... (最長 {1} 秒)".Formatex(Program.Name, timeout),
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleCenter });
        }
    }
}
