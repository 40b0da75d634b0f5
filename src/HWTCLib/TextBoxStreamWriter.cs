/*
 * Text writer that mirrors output to a file and, optionally, to a RichTextBox. Every character
 * goes to hwtc_log_status.txt, either in the given folder or in the working directory. Each
 * character is also appended to an in-memory buffer whose whole content then replaces the box's
 * text, marshalled to the UI thread when needed.
 */
using System;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace HWTCLib
{
    /// <summary>
    /// Utility for printing simulator debug info to a RichTextBox
    /// </summary>
    public class TextBoxStreamWriter : TextWriter
    {
        RichTextBox _output = null;

        StreamWriter _FileWriter = null;

        /// <summary>
        /// Text shown in the box, kept to about 50000 characters.
        /// </summary>
        string _content = "";

        string _filepath = string.Empty;
        
        /// <summary>
        /// Provide a file path where external simulator will POST debug info
        /// 
        /// data will be written to file hwtc_log_status.txt
        /// </summary>
        /// <param name="file_path"></param>
        public TextBoxStreamWriter(string file_path)
        {
            _filepath = file_path;
            _output = null;
            // Each constructor opens the file at once, overwriting any existing file of that name.
            FileInit();
            
        }
        
        public TextBoxStreamWriter()
        {
            _filepath = string.Empty;
            _output = null;
            FileInit();
        }

        /// <summary>
        /// Provide a RichTextBox where external simulator will POST debug info
        /// </summary>
        /// <param name="output"></param>
        public TextBoxStreamWriter(RichTextBox output)
        {
            _filepath = string.Empty;
            _output = output;
            FileInit();
        }

        /// <summary>
        /// The base TextWriter routes its string and formatted Write overloads through this method
        /// one character at a time.
        /// </summary>
        public override void Write(char value)
        {
            // Once the bound box is disposed, characters are dropped entirely, including from the
            // file.
            if ((_output != null) && (_output.IsDisposed))
                return;

            // A failed open is retried on every character until it succeeds.
            if (_FileWriter == null)
                FileInit();

            try
            {
                if (_FileWriter != null)
                {
                    _FileWriter.Write(value);
                    // Flushed at each newline so the file holds complete lines while the writer is
                    // still open.
                    if (value == '\n')
                        _FileWriter.Flush();
                }
            }
            catch (Exception e)
            {

            }

            // maybe awfull but should trim the first 5000 chars once above 50k
            if (_content.Length > 50000)
            {
                // Once the buffer passes 50000 characters, the oldest 5000 are dropped; for
                // example, 50001 becomes 45001 before the new character is added.
                _content = _content.Substring(5000, _content.Length - 5000);
            }
            _content += value.ToString();

            if (_output != null)
            {
                if (_output.InvokeRequired)
                {
                    MethodInvoker method = delegate {
                        _output.Text = _content.ToString();
                    };
                    // BeginInvoke queues the update without waiting, and the delegate reads
                    // _content when it runs, so several queued updates may all show the same later
                    // text.
                    _output.BeginInvoke(method);
                }
                else
                {
                    _output.Text = _content.ToString();
                }
            }
        }

        public override System.Text.Encoding Encoding
        {
            get { return System.Text.Encoding.UTF8; }
        }

        /// <summary>
        /// Closing or disposing the writer closes the file, writing out the text still buffered.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && _FileWriter != null)
                _FileWriter.Close();
            base.Dispose(disposing);
        }

        private void FileInit()
        {
            string file_name = "hwtc_log_status.txt";

            if (!string.IsNullOrEmpty(_filepath))
            {
                // Joined with the directory separator; an empty path leaves the file in the current
                // working directory.
                file_name = _filepath + Path.DirectorySeparatorChar + file_name;
            }

            if (_FileWriter != null)
                _FileWriter.Close();

            try
            {
                _FileWriter = new System.IO.StreamWriter(file_name);
            }
            catch (System.Exception ex)
            {
                _FileWriter = null;
            }

            
        }
    }
}
