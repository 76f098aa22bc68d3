/*
 * Settings dialog that edits three user files, folder.def, player.def and mediatype.def, as raw
 * text in three boxes. The boxes are filled when the dialog opens. The add links insert a new
 * first line through AddText, which also marks the box as modified. OK writes back only the
 * modified boxes and reloads AppState if any of them changed. The player and media type add forms
 * are kept and reused until they are disposed.
 */
using System;
using System.Windows.Forms;

namespace MediaIndex {
    public partial class SetupForm : Form {
        private PlayerAddForm playerAddForm;
        private MediaTypeAddForm mediaTypeAddForm;
        
        public SetupForm() {
            InitializeComponent();
            Init();
        }

        /// <summary>
        /// The reads run in order, so when one fails, the boxes after it stay empty.
        /// </summary>
        private void Init() {
            try {
                this.folderBox.Text = this.ReadDef("folder.def");
                this.playerBox.Text = this.ReadDef("player.def");
                this.mediaTypeBox.Text = this.ReadDef("mediatype.def");
            } catch(Exception ex) {
                //読めなかった箱のファイルを上書きしないように、OK はさせない
                this.acceptButton.Enabled = false;
                MessageBox.Show("設定ファイルの読み込みに失敗しました。" + ex.Message);
            }
        }
        
        private String ReadDef(String def) {
            return System.IO.File.ReadAllText(Util.GetUserPath(def));
        }
        
        private void mediaTypeAddButton_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e) {
            if(mediaTypeAddForm == null || mediaTypeAddForm.IsDisposed) {
                mediaTypeAddForm = new MediaTypeAddForm();
                // Each addition becomes one "file=type" line in the media type box.
                mediaTypeAddForm.OnAdd = delegate(String file, String type) {
                    String t = "{0}={1}".Formatex(file, type);
                    this.AddText(this.mediaTypeBox, t);
                };
            }
            mediaTypeAddForm.Show();
            mediaTypeAddForm.Activate();
        }
        
        private void playerAddButton_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e) {
            if(playerAddForm == null || playerAddForm.IsDisposed) {
                playerAddForm = new PlayerAddForm();
                // Each addition becomes one "file=app?arg" line; for example "a", "b", "c" gives
                // "a=b?c".
                playerAddForm.OnAdd = delegate(String file, String app, String arg) {
                    String t = "{0}={1}?{2}".Formatex(file, app, arg);
                    this.AddText(this.playerBox, t);
                };
            }
            playerAddForm.Show();
            playerAddForm.Activate();
        }
        
        private void folderAddButton_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e) {
            if(this.folderBrowserDialog.ShowDialog() == DialogResult.OK) {
                this.AddText(this.folderBox, this.folderBrowserDialog.SelectedPath);
            }
        }

        /// <summary>
        /// Moving the caret to 0 and replacing the empty selection puts the text, followed by CRLF,
        /// on the first line. Modified is set so acceptButton_Click saves this box.
        /// </summary>
        private void AddText(TextBox box, String text) {
            box.Select(0, 0);
            box.SelectedText = text + "\r\n";
            box.Modified = true;
        }

        private void cancelButton_Click(object sender, EventArgs e) {
            this.Close();
        }

        /// <summary>
        /// Files are written one by one, so a failure can leave earlier ones already written. The
        /// dialog then stays open with its Modified flags still set, and pressing OK again rewrites
        /// every modified box. AppState is reloaded only when something changed.
        /// </summary>
        private void acceptButton_Click(object sender, EventArgs e) {
            try {
                if(this.folderBox.Modified) {
                    this.WriteDef("folder.def", this.folderBox.Text);
                }
                if(this.playerBox.Modified) {
                    this.WriteDef("player.def", this.playerBox.Text);
                }
                if(this.mediaTypeBox.Modified) {
                    this.WriteDef("mediatype.def", this.mediaTypeBox.Text);
                }
                if(this.folderBox.Modified || this.playerBox.Modified || this.mediaTypeBox.Modified) {
                    AppState.Reload();
                }
                this.Close();
            } catch(Exception ex) {
                MessageBox.Show("設定ファイルの保存ができませんでした。再度OKボタンを押すか、キャンセルしてください。" + ex.Message);
            }
        }
        
        private void WriteDef(String def, String text) {
            // WriteAllText replaces the whole file, creating it if it does not exist.
            System.IO.File.WriteAllText(Util.GetUserPath(def), text);
        }

        private void homepageLink_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e) {
            try {
                System.Diagnostics.Process.Start("http://homepage.example/");
            } catch(Exception ex) {
                MessageBox.Show("ブラウザを起動できませんでした。" + ex.Message);
            }
        }
    }
}
