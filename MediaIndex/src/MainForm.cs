/*
 * Runs the tray-resident main form. Its constructor copies user files, opens the log, loads
 * AppState and starts the web server on a background task. The form also implements IYomi by
 * running reading conversion on the UI thread. Closing stops the indexer, cleaner, book reader and
 * web server, then shows a dialog while waiting up to 30 seconds for the server task, and finally
 * releases Yomi and closes the log.
 */
using System;
using System.Windows.Forms;
using System.Threading.Tasks;

namespace MediaIndex
{
    partial class MainForm : Form, IYomi
    {
        Yomi yomi;
        private Task backTask;
        private SetupForm setup;

        public MainForm()
        {
            InitializeComponent();
            Init();
        }

        private void Init()
        {
            try
            {
                Util.CopyUserFile();

                Log.Open();
                Log.Info("{0} {1} を開始します。".Formatex(Program.Name, Program.Version));
                AppState.Load();

                yomi = new Yomi();
                // The form is registered instead of the converter, so worker threads calling
                // GetYomi always go through Invoke and the converter runs only on the UI thread.
                AppState.Yomi = this;
                backTask = Task.Factory.StartNew( () => {
                    WebServer.Run();
                }, TaskCreationOptions.AttachedToParent);
            }
            catch ( Exception e )
            {
                Log.Error("初期化中にエラーが発生しました.[詳細] " + e.Message);
                Log.Debug(e.StackTrace);
            }
        }

        private void MainForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            ExitProcess();
        }

        private void ExitProcess()
        {
            try
            {
                Indexer.Stop();
                IndexCleaner.Stop();
                BookReader.Stop();
                WebServer.Stop();
            } catch {}

            // Timeout in seconds, multiplied by 1000 for Wait. 30 becomes 30000 ms.
            int timeout= 30;
            var exitForm = new ExitForm(timeout);
            // The wait runs on a pool thread so the UI thread stays free to show the modal
            // exitForm. The continuation is scheduled back on the UI thread, and closing the
            // dialog there lets ShowDialog return.
            Task.Factory.StartNew( () => {
                if(backTask != null)
                {
                    backTask.Wait(timeout* 1000);
                }
            }).ContinueWith( _ => {
                exitForm.Close();
                try
                {
                    yomi.Dispose();
                Log.Info("{0} {1} を終了しました。".Formatex(Program.Name, Program.Version));
                    Log.Close();
                } catch {}

            }, TaskScheduler.FromCurrentSynchronizationContext());

            exitForm.ShowDialog(this);
        }

        delegate string YomiConv(string src);

        public string GetYomi(string src)
        {
            // Invoke blocks the calling worker until the UI thread has converted the string. When
            // called from the UI thread itself, it runs directly.
            return (string)Invoke( new YomiConv( _src => {
                return yomi.Conv(_src);
            }), src);
        }

        void Exit()
        {
            if( MessageBox.Show(Program.Name + "を終了します。",Program.Name, MessageBoxButtons.OKCancel ) == DialogResult.OK)
            {
                this.Close();
            }
        }

        private void tasktray_DoubleClick(object sender, EventArgs e)
        {
            Exit();
        }

        private void exitMenuItem_Click(object sender, EventArgs e)
        {
            Exit();
        }

        private void searchOpenMenuItem_Click(object sender, EventArgs e)
        {
            try
            {
                System.Diagnostics.Process.Start(AppState.Main["menu.search-url"]);
            }
            catch(Exception ex)
            {
                MessageBox.Show("検索ページを開けませんでした。" + ex.Message);
            }
        }

        private void setupMenuItem_Click(object sender, EventArgs e)
        {
            try
            {
                // One SetupForm is reused while it is open. Once the user closes it, it is
                // disposed and a new one is created.
                if( setup == null || setup.IsDisposed)
                {
                    setup = new SetupForm();
                }
                setup.Show();
                setup.Activate();
            }
            catch(Exception ex)
            {
                MessageBox.Show("設定を開けませんでした。" + ex.Message);
            }
        }
    }
}
