/*
 * Copies written text to hwtc_log_status.txt, in the given folder or in the working directory, and
 * to an optional RichTextBox. Only Write(char) is overridden, so TextWriter's string and array
 * writes arrive one character at a time. Each character goes to the file, which is flushed at
 * every newline, and is added to an in-memory copy that replaces the box's whole text.
 */
using System;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace HWTCLib
{
    public class TextBoxStreamWriter : TextWriter
    {
        RichTextBox _output = null;
        string _content = "";
        StreamWriter _FileWriter = null;
        string _filepath = string.Empty;
    

        public TextBoxStreamWriter(string file_path)
        {
            _filepath = file_path;
            _output = null;
            FileInit();
        }

        public TextBoxStreamWriter()
        {
            _filepath = string.Empty;
            _output = null;
            FileInit();
        }

        public TextBoxStreamWriter(RichTextBox output)
        {
            _filepath = string.Empty;
            _output = output;
            FileInit();
        }

        public override void Write(char value)
        {

            // After the box is disposed, characters are dropped completely and are not written to
            // the file either.
            if (_output != null)
                if (_output.IsDisposed == true) return;

            if (_FileWriter == null)
            {
                FileInit();
            }

            try
            {
                if (_FileWriter != null)
                {
                    _FileWriter.Write(value);
                    if(value == '\n') _FileWriter.Flush();
                }
            }
            catch (Exception)
            {
                // non fatal
            }

            // Past 50,000 characters the oldest 5,000 are dropped. For example, 50,001 characters
            // become 45,001 before the new one is added.
            if (_content.Length > 50000)
            {
                _content = _content.Substring(5000, _content.Length - 5000);
            }

            _content += value.ToString();

            if (_output != null)
            {
                if (_output.InvokeRequired)
                {
                    MethodInvoker mi = () => { _output.Text = _content.ToString(); };
                    // BeginInvoke queues the update on the UI thread without waiting, and the
                    // lambda reads _content only when it runs.
                    _output.BeginInvoke(mi);
                }
                else
                {
                    _output.Text = _content.ToString();
                }
            }
        }

        public override Encoding Encoding
        {
            get { return Encoding.UTF8; }
        }

        private void FileInit()
        {
            string path = "hwtc_log_status.txt";
            if (!string.IsNullOrEmpty(_filepath))
            {
                path = _filepath + @"\" + path;
            }

            if (_FileWriter != null)
            {
                _FileWriter.Close();
            }
            
            try
            {
                // Opening the file overwrites any existing file of the same name.
                _FileWriter = new StreamWriter(path);
            }
            catch (Exception)
            {
                _FileWriter = null;
            }
        }
    }
}
