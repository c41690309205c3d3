using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace Seltanex.Updater
{
    public class ConsoleWindow : RichTextBox
    {
        private readonly ConsoleWriter _consoleWriter = new ConsoleWriter();
        private readonly TextWriter _previousConsoleOut = Console.Out;
        private string _logFileName = string.Empty;
        private System.ComponentModel.IContainer components;
        public bool LogToFile { get; set; }

        public string LogFileName
        {
            get { return _logFileName; }
            set
            {
                _logFileName = value;
                LogFileMaintainence();
            }
        }

        /// <summary>
        /// Runs only when LogFileName is assigned. A log over 262144 bytes (256 KB) is moved to
        /// "&lt;name&gt;.bak", replacing any older backup, so at most one backup exists.
        /// </summary>
        private void LogFileMaintainence()
        {
            if (!File.Exists(LogFileName))
                return;

            var fi = new FileInfo(LogFileName);

            // Max size of 256k - use .bak if max size.
            if (fi.Length <= 262144)
                return;

            // File.Move throws if the destination exists, so the old backup is deleted first.
            if (File.Exists(LogFileName + ".bak"))
                File.Delete(LogFileName + ".bak");

            File.Move(LogFileName, LogFileName + ".bak");
        }

        private StreamWriter _logWriter;

        public ConsoleWindow()
        {
            InitializeComponent();

            LogToFile = true;

            Multiline = true;
            WordWrap = false;
            ScrollBars = RichTextBoxScrollBars.Both;
            ReadOnly = true;
            _consoleWriter.TextChanged += ConsoleWriterTextChanged;
            ForeColor = Color.Blue;
            BackColor = Color.FromArgb(225, 225, 225);
            Font = new Font("Lucida Console", 8, FontStyle.Regular);
            // Redirects console output for the whole process into this panel. This is skipped in
            // design mode so the designer's console is left alone.
            if (System.ComponentModel.LicenseManager.UsageMode != System.ComponentModel.LicenseUsageMode.Designtime)
                Console.SetOut(_consoleWriter);
            Disposed += ConsoleWindowDisposed;
        }

        private void ConsoleWindowDisposed(object sender, EventArgs e)
        {
            // Written through the console so the closing line also goes through the redirected
            // writer and the log file; then the console goes back to the writer it had before.
            Console.WriteLine("Closing application.{0}{0}", Environment.NewLine);
            Console.SetOut(_previousConsoleOut);
        }

        private void WriteToLogFile(string message)
        {
                if (LogToFile == false)
                    return;

                // Opens in append mode and closes after every message, so the file is never held
                // open between writes.
                _logWriter = new StreamWriter(LogFileName, true);
                _logWriter.Write(message);
                _logWriter.Close();
        }

        private void ConsoleWriterTextChanged(object sender, TextWriterEventArgs e)
        {
            // Once disposed, the panel can't take text, so the line only goes to the log.
            if (IsDisposed)
            {
                WriteToLogFile(e.Text);
                return;
            }

            // The colour is set at the caret for the append and restored after it, so only error
            // text is shown in dark red.
            var tempForeColor = ForeColor;
            
            if (e.IsError)
                SelectionColor = Color.DarkRed;

            AppendText(e.Text);

            if (e.IsError)
                SelectionColor = tempForeColor;

            // Moves the caret to the end so ScrollToCaret keeps the newest output in view.
            SelectionStart = TextLength;

            ScrollToCaret();

            // Lets the panel repaint while long work runs on the UI thread. This pumps messages,
            // so other handlers can run before this one returns.
            Application.DoEvents();

            WriteToLogFile(e.Text);

        }

        public void Clear()
        {
            Text = "";
        }

        #region Windows Designer generated code

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
        }
        #endregion
    }
}
