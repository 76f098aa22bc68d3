/*
 * Base dialog that lays out label-and-input rows from top to bottom. Each subclass constructor
 * adds its rows with AddRow and must then call EndRows, which places the two buttons under the
 * last row and sizes the window from the running top offset. Pressing the add button, or Enter
 * because it is the accept button, calls the subclass's Add, which passes the typed values to the
 * OnAdd delegate set by the caller, and then closes the form. Cancel, or Escape, only closes the
 * form.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace MediaIndex
{
    /// <summary>
    /// 設定画面の「追加...」で開く、1行を作る画面の基底クラス
    /// </summary>
    abstract class AddForm : Form
    {
        protected Button addButton = new Button { Text = "追加" };
        protected Button cancelButton = new Button { Text = "キャンセル" };
        /// <summary>
        /// Y coordinate for the next row. It starts at 12 and grows by 32 with each AddRow, so
        /// after three rows it is 108.
        /// </summary>
        int top = 12;

        protected AddForm(string title)
        {
            this.Text = title;
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.AcceptButton = addButton;
            this.CancelButton = cancelButton;
            // Add runs before Close, so the delegate reads the boxes while the form is still open.
            addButton.Click += (s, e) => { Add(); this.Close(); };
            cancelButton.Click += (s, e) => this.Close();
        }

        //ラベルと入力欄を1行足す
        protected T AddRow<T>(string label, T box) where T : Control
        {
            // The label sits 3 pixels lower than its box so it lines up with the box text. Labels
            // start at x 12, and boxes start at x 190 and are 300 wide, so they reach x 490.
            this.Controls.Add(new Label { Text = label, Location = new Point(12, top + 3), AutoSize = true });
            box.Location = new Point(190, top);
            box.Width = 300;
            this.Controls.Add(box);
            top += 32;
            return box;
        }

        //ボタンを置く
        protected void EndRows()
        {
            // The buttons go 8 pixels under the last row. With three rows top is 108, so the
            // buttons sit at y 116 and the client area becomes 510 by 156.
            addButton.Location = new Point(310, top + 8);
            cancelButton.Location = new Point(400, top + 8);
            this.Controls.Add(addButton);
            this.Controls.Add(cancelButton);
            this.ClientSize = new Size(510, top + 48);
        }

        protected abstract void Add();
    }

    class PlayerAddForm : AddForm
    {
        public Action<string, string, string> OnAdd;
        TextBox fileBox, appBox, argBox;

        public PlayerAddForm() : base("プレイヤーの追加")
        {
            fileBox = AddRow("ファイル (例: *.mp4)", new TextBox());
            appBox = AddRow("アプリ", new TextBox());
            // The argument box starts as {media}, so by default the file is the only argument.
            argBox = AddRow("引数 ({media} がファイル)", new TextBox { Text = "{media}" });
            EndRows();
        }

        protected override void Add()
        {
            OnAdd(fileBox.Text, appBox.Text, argBox.Text);
        }
    }

    class MediaTypeAddForm : AddForm
    {
        public Action<string, string> OnAdd;
        TextBox fileBox;
        ComboBox typeBox;

        public MediaTypeAddForm() : base("メディアタイプの追加")
        {
            fileBox = AddRow("ファイル (例: *.mp4)", new TextBox());
            typeBox = AddRow("メディアタイプ", new ComboBox());
            // SelectedIndex 0 makes image/fit the default. Add passes typeBox.Text, and the combo
            // box is editable by default, so a typed value that is not in the list also goes
            // through.
            typeBox.Items.AddRange(new object[] { "image/fit", "book/fit", "book/part", "video/ds", "video/mf", "video/ts", "etc", "ignore" });
            typeBox.SelectedIndex = 0;
            EndRows();
        }

        protected override void Add()
        {
            OnAdd(fileBox.Text, typeBox.Text);
        }
    }
}
