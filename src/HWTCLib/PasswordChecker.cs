/*
 * Recognises a typed unlock sequence from successive key events. AddKey starts capturing on
 * Ctrl+H, then appends each key whose converted name is a single character. Once the collected
 * text reaches the length of the stored password, it compares the two, returns 1 on a match, and
 * goes back to waiting for Ctrl+H either way.
 */
using System;
using System.Windows.Forms;

namespace HWTCLib
{
    /// <summary>
    /// Utility that checks password as written on keyboard, without pressing return key
    /// </summary>
    public class PasswordChecker
    {
        const string _password = "PASSWORD";

        /// <summary>
        /// Either RESET or CAPTURE; it starts as RESET because an int field defaults to 0.
        /// </summary>
        int _state;

        string _content = string.Empty;
        
        KeysConverter _kc = new KeysConverter();

        public const int RESET = 0;
        public const int CAPTURE = 1;

        public PasswordChecker()
        {
            
        }

        /// <summary>
        /// Returns 1 only for the key that completes a match, and 0 for every other key.
        /// </summary>
        public int AddKey(KeyEventArgs e)
        {
            int ret = 0;
            switch (_state)
            {
                case RESET:
                    // Ctrl+H also discards any earlier partial input.
                    if (e.Control && e.KeyCode == Keys.H)
                    {
                        _state = CAPTURE;
                        _content = string.Empty;
                        ret = 0;
                    }
                    break;
                
                case CAPTURE:
                    // Keys pressed with Ctrl are ignored during capture, including another Ctrl+H,
                    // which does not restart it.
                    if (e.Control == false)
                    {
                        string keystr = _kc.ConvertToString(e.KeyValue);

                        // Keys with longer names, such as modifier or navigation keys, add nothing
                        // but keep the capture open.
                        if (keystr.Length == 1)
                        {
                            _content += keystr;
                        }

                        if (!string.IsNullOrEmpty(_content))
                        {
                            // Since each key adds at most one character, the length reaches the
                            // password length before it can pass it, so a wrong attempt resets
                            // after the same number of characters as a right one.
                            if (_content.Length == _password.Length)
                            {
                                if (_content.Equals(_password))
                                {
                                    ret = 1;
                                    Console.WriteLine("ADMIN");
                                    
                                }
                                else
                                {
                                    ret = 0;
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
