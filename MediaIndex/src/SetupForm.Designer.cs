namespace MediaIndex {
    partial class SetupForm {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing) {
            if (disposing && (components != null)) {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent() {
            this.tabControl1 = new System.Windows.Forms.TabControl();
            this.folderTabPage = new System.Windows.Forms.TabPage();
            this.folderAddButton = new System.Windows.Forms.LinkLabel();
            this.folderBox = new System.Windows.Forms.TextBox();
            this.label2 = new System.Windows.Forms.Label();
            this.mediaTypeTabPage = new System.Windows.Forms.TabPage();
            this.mediaTypeAddButton = new System.Windows.Forms.LinkLabel();
            this.mediaTypeBox = new System.Windows.Forms.TextBox();
            this.label6 = new System.Windows.Forms.Label();
            this.playerTabPage = new System.Windows.Forms.TabPage();
            this.playerAddButton = new System.Windows.Forms.LinkLabel();
            this.playerBox = new System.Windows.Forms.TextBox();
            this.label3 = new System.Windows.Forms.Label();
            this.panel1 = new System.Windows.Forms.Panel();
            this.acceptButton = new System.Windows.Forms.Button();
            this.cancelButton = new System.Windows.Forms.Button();
            this.folderBrowserDialog = new System.Windows.Forms.FolderBrowserDialog();
            this.tabControl1.SuspendLayout();
            this.folderTabPage.SuspendLayout();
            this.mediaTypeTabPage.SuspendLayout();
            this.playerTabPage.SuspendLayout();
            this.panel1.SuspendLayout();
            this.SuspendLayout();
            // 
            // tabControl1
            // 
            this.tabControl1.Controls.Add(this.folderTabPage);
            this.tabControl1.Controls.Add(this.mediaTypeTabPage);
            this.tabControl1.Controls.Add(this.playerTabPage);
            this.tabControl1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tabControl1.Location = new System.Drawing.Point(0, 0);
            this.tabControl1.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
            this.tabControl1.Name = "tabControl1";
            this.tabControl1.SelectedIndex = 0;
            this.tabControl1.Size = new System.Drawing.Size(605, 406);
            this.tabControl1.TabIndex = 0;
            // 
            // folderTabPage
            // 
            this.folderTabPage.Controls.Add(this.folderAddButton);
            this.folderTabPage.Controls.Add(this.folderBox);
            this.folderTabPage.Controls.Add(this.label2);
            this.folderTabPage.Location = new System.Drawing.Point(4, 29);
            this.folderTabPage.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
            this.folderTabPage.Name = "folderTabPage";
            this.folderTabPage.Padding = new System.Windows.Forms.Padding(3, 4, 3, 4);
            this.folderTabPage.Size = new System.Drawing.Size(597, 373);
            this.folderTabPage.TabIndex = 0;
            this.folderTabPage.Text = "管理フォルダ";
            this.folderTabPage.UseVisualStyleBackColor = true;
            // 
            // folderAddButton
            // 
            this.folderAddButton.AutoSize = true;
            this.folderAddButton.LinkBehavior = System.Windows.Forms.LinkBehavior.NeverUnderline;
            this.folderAddButton.Location = new System.Drawing.Point(25, 40);
            this.folderAddButton.Name = "folderAddButton";
            this.folderAddButton.Size = new System.Drawing.Size(48, 20);
            this.folderAddButton.TabIndex = 2;
            this.folderAddButton.TabStop = true;
            this.folderAddButton.Text = "追加...";
            this.folderAddButton.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.folderAddButton_LinkClicked);
            // 
            // folderBox
            // 
            this.folderBox.AcceptsReturn = true;
            this.folderBox.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.folderBox.Location = new System.Drawing.Point(29, 64);
            this.folderBox.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
            this.folderBox.Multiline = true;
            this.folderBox.Name = "folderBox";
            this.folderBox.ScrollBars = System.Windows.Forms.ScrollBars.Both;
            this.folderBox.Size = new System.Drawing.Size(546, 284);
            this.folderBox.TabIndex = 2;
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(25, 20);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(308, 20);
            this.label2.TabIndex = 0;
            this.label2.Text = "MediaIndexで管理するフォルダを指定してください。";
            // 
            // mediaTypeTabPage
            // 
            this.mediaTypeTabPage.Controls.Add(this.mediaTypeAddButton);
            this.mediaTypeTabPage.Controls.Add(this.mediaTypeBox);
            this.mediaTypeTabPage.Controls.Add(this.label6);
            this.mediaTypeTabPage.Location = new System.Drawing.Point(4, 29);
            this.mediaTypeTabPage.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
            this.mediaTypeTabPage.Name = "mediaTypeTabPage";
            this.mediaTypeTabPage.Size = new System.Drawing.Size(597, 373);
            this.mediaTypeTabPage.TabIndex = 4;
            this.mediaTypeTabPage.Text = "メディアタイプ";
            this.mediaTypeTabPage.UseVisualStyleBackColor = true;
            // 
            // mediaTypeAddButton
            // 
            this.mediaTypeAddButton.AutoSize = true;
            this.mediaTypeAddButton.LinkBehavior = System.Windows.Forms.LinkBehavior.NeverUnderline;
            this.mediaTypeAddButton.Location = new System.Drawing.Point(25, 40);
            this.mediaTypeAddButton.Name = "mediaTypeAddButton";
            this.mediaTypeAddButton.Size = new System.Drawing.Size(48, 20);
            this.mediaTypeAddButton.TabIndex = 3;
            this.mediaTypeAddButton.TabStop = true;
            this.mediaTypeAddButton.Text = "追加...";
            this.mediaTypeAddButton.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.mediaTypeAddButton_LinkClicked);
            // 
            // mediaTypeBox
            // 
            this.mediaTypeBox.AcceptsReturn = true;
            this.mediaTypeBox.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.mediaTypeBox.Location = new System.Drawing.Point(29, 64);
            this.mediaTypeBox.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
            this.mediaTypeBox.Multiline = true;
            this.mediaTypeBox.Name = "mediaTypeBox";
            this.mediaTypeBox.ScrollBars = System.Windows.Forms.ScrollBars.Both;
            this.mediaTypeBox.Size = new System.Drawing.Size(546, 285);
            this.mediaTypeBox.TabIndex = 2;
            // 
            // label6
            // 
            this.label6.AutoSize = true;
            this.label6.Location = new System.Drawing.Point(25, 20);
            this.label6.Name = "label6";
            this.label6.Size = new System.Drawing.Size(250, 20);
            this.label6.TabIndex = 0;
            this.label6.Text = "ファイルのメディアタイプを指定してください。";
            // 
            // playerTabPage
            // 
            this.playerTabPage.Controls.Add(this.playerAddButton);
            this.playerTabPage.Controls.Add(this.playerBox);
            this.playerTabPage.Controls.Add(this.label3);
            this.playerTabPage.Location = new System.Drawing.Point(4, 29);
            this.playerTabPage.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
            this.playerTabPage.Name = "playerTabPage";
            this.playerTabPage.Padding = new System.Windows.Forms.Padding(3, 4, 3, 4);
            this.playerTabPage.Size = new System.Drawing.Size(597, 373);
            this.playerTabPage.TabIndex = 1;
            this.playerTabPage.Text = "プレイヤー";
            this.playerTabPage.UseVisualStyleBackColor = true;
            // 
            // playerAddButton
            // 
            this.playerAddButton.AutoSize = true;
            this.playerAddButton.LinkBehavior = System.Windows.Forms.LinkBehavior.NeverUnderline;
            this.playerAddButton.Location = new System.Drawing.Point(25, 40);
            this.playerAddButton.Name = "playerAddButton";
            this.playerAddButton.Size = new System.Drawing.Size(48, 20);
            this.playerAddButton.TabIndex = 3;
            this.playerAddButton.TabStop = true;
            this.playerAddButton.Text = "追加...";
            this.playerAddButton.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.playerAddButton_LinkClicked);
            // 
            // playerBox
            // 
            this.playerBox.AcceptsReturn = true;
            this.playerBox.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.playerBox.Location = new System.Drawing.Point(29, 64);
            this.playerBox.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
            this.playerBox.Multiline = true;
            this.playerBox.Name = "playerBox";
            this.playerBox.ScrollBars = System.Windows.Forms.ScrollBars.Both;
            this.playerBox.Size = new System.Drawing.Size(546, 285);
            this.playerBox.TabIndex = 2;
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Location = new System.Drawing.Point(25, 20);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(229, 20);
            this.label3.TabIndex = 0;
            this.label3.Text = "ファイルのプレイヤーを指定してください。";
            // 
            // panel1
            // 
            this.panel1.Controls.Add(this.acceptButton);
            this.panel1.Controls.Add(this.cancelButton);
            this.panel1.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.panel1.Location = new System.Drawing.Point(0, 406);
            this.panel1.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
            this.panel1.Name = "panel1";
            this.panel1.Size = new System.Drawing.Size(605, 49);
            this.panel1.TabIndex = 1;
            // 
            // acceptButton
            // 
            this.acceptButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.acceptButton.Location = new System.Drawing.Point(369, 15);
            this.acceptButton.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
            this.acceptButton.Name = "acceptButton";
            this.acceptButton.Size = new System.Drawing.Size(102, 26);
            this.acceptButton.TabIndex = 0;
            this.acceptButton.Text = "OK";
            this.acceptButton.UseVisualStyleBackColor = true;
            this.acceptButton.Click += new System.EventHandler(this.acceptButton_Click);
            // 
            // cancelButton
            // 
            this.cancelButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.cancelButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.cancelButton.Location = new System.Drawing.Point(477, 15);
            this.cancelButton.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
            this.cancelButton.Name = "cancelButton";
            this.cancelButton.Size = new System.Drawing.Size(102, 26);
            this.cancelButton.TabIndex = 1;
            this.cancelButton.Text = "キャンセル";
            this.cancelButton.UseVisualStyleBackColor = true;
            this.cancelButton.Click += new System.EventHandler(this.cancelButton_Click);
            // 
            // folderBrowserDialog
            // 
            this.folderBrowserDialog.ShowNewFolderButton = false;
            // 
            // SetupForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(8F, 20F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.cancelButton;
            this.ClientSize = new System.Drawing.Size(605, 455);
            this.ControlBox = false;
            this.Controls.Add(this.tabControl1);
            this.Controls.Add(this.panel1);
            this.Font = new System.Drawing.Font("Yu Gothic UI", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(128)));
            this.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
            this.MaximizeBox = false;
            this.Name = "SetupForm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "MediaIndex 設定";
            this.tabControl1.ResumeLayout(false);
            this.folderTabPage.ResumeLayout(false);
            this.folderTabPage.PerformLayout();
            this.mediaTypeTabPage.ResumeLayout(false);
            this.mediaTypeTabPage.PerformLayout();
            this.playerTabPage.ResumeLayout(false);
            this.playerTabPage.PerformLayout();
            this.panel1.ResumeLayout(false);
            this.ResumeLayout(false);
        }

        #endregion

        private System.Windows.Forms.TabControl tabControl1;
        private System.Windows.Forms.TabPage folderTabPage;
        private System.Windows.Forms.TabPage playerTabPage;
        private System.Windows.Forms.TabPage mediaTypeTabPage;
        private System.Windows.Forms.Panel panel1;
        private System.Windows.Forms.Button cancelButton;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.TextBox folderBox;
        private System.Windows.Forms.TextBox playerBox;
        private System.Windows.Forms.Label label3;
        private System.Windows.Forms.TextBox mediaTypeBox;
        private System.Windows.Forms.Label label6;
        private System.Windows.Forms.Button acceptButton;
        private System.Windows.Forms.FolderBrowserDialog folderBrowserDialog;
        private System.Windows.Forms.LinkLabel folderAddButton;
        private System.Windows.Forms.LinkLabel mediaTypeAddButton;
        private System.Windows.Forms.LinkLabel playerAddButton;
    }
}
