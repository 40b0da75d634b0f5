/*
 * Watches key events for a typed sequence. Ctrl+H starts capturing, and each following key pressed
 * without Control adds its key name. Once as many characters as _password holds have been
 * collected, they are compared with it. AddKey returns CAPTURE only for the key that completes a
 * match and RESET for every other key, and capture ends after the comparison either way.
 */
using System;
using System.Windows.Forms;

namespace HWTCLib
{
    public class PasswordChecker
    {
        /// <summary>
        /// These values serve both as the checker's states and as AddKey's results.
        /// </summary>
        public const int RESET = 0;
        public const int CAPTURE = 1;
        private const string _password = "HSFDH";

        private int _state = RESET;
        private string _content = string.Empty;
        private KeysConverter _kc = new KeysConverter();

        public PasswordChecker()
        {
        }

        public int AddKey(KeyEventArgs e)
        {
            int ret;

            ret = RESET;

            switch (this._state)
            {
                case RESET:
                    if (e.Control && e.KeyCode == Keys.H)
                    {
                        _state = CAPTURE;
                        _content = string.Empty;
                        ret = RESET;
                    }
                    break;

                case CAPTURE:
                    // While capturing, keys pressed with Control are ignored, including a second
                    // Ctrl+H.
                    if (e.Control == false)
                    {
                        var s = _kc.ConvertToString(e.KeyValue);
                        // Only one-character key names are added. Keys whose names have several
                        // characters are skipped without ending capture.
                        if (s.Length == 1)
                        {
                            _content += s;
                        }

                        if(!string.IsNullOrEmpty(_content))
                        {
                            if (_content.Length == _password.Length)
                            {
                                if (_content.Equals(_password))
                                {
                                    ret = CAPTURE;
                                    Console.WriteLine("ADMIN");
                                }
                                else
                                {
                                    ret = RESET;
                                }
                                _content = string.Empty;
                                _state = RESET;
                            }
                            else if (_content.Length > _password.Length)
                            {
                                _content = string.Empty;
                                _state = RESET;
                            }
                        }
                    }
                    break;
            }

            return ret;
        }
    }
}
