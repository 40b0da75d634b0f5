using System;
using System.Diagnostics;
using System.IO;

namespace LoggerLib
{
    /// <summary>
    /// Trace listener that stops writing when the log switch is off and, once the file passes the
    /// size limit, rolls it into numbered copies.
    /// </summary>
    class MyTextWriterTraceListener : TextWriterTraceListener
    {
        protected string m_strFile;
        protected uint m_nNumCyclicFiles;
        uint m_nMaxFileSize;

        bool m_LogToFileSwitch;
        public MyTextWriterTraceListener(string strFile, uint nNumCyclicFiles, uint nMaxFileSize)
            : base(strFile)
        {
            m_strFile = strFile;
            m_nNumCyclicFiles = nNumCyclicFiles;
            m_nMaxFileSize = nMaxFileSize;
        }

        public bool LogToFile
        {
            set { m_LogToFileSwitch = value; }
        }

        /// <summary>
        /// Every write is flushed first, so the size read from disk includes this message before
        /// the limit is checked.
        /// </summary>
        public override void Write(string message)
        {
            if (!m_LogToFileSwitch)
                return;
            base.Write(message);
            Flush();

            try
            {

                FileInfo fi = new FileInfo(m_strFile);
                long lFileSize = fi.Length;
                // With zero cyclic files the file is never rolled and grows without bound.
                if ((m_nNumCyclicFiles > 0) && (lFileSize > m_nMaxFileSize)) // Only do this if there is to be more than 0 cyclic files
                {

                    // Close the current file and shift the files
                    Close();

                    // Close releases the file handle, since Move and Delete on an open file fail;
                    // errors in this whole block are swallowed.
                    ShiftLogFile(m_strFile);

                }
            }
            catch { }
        }

        /// <summary>
        /// Goes through Write, so the switch and the size limit hold for Trace.WriteLine too.
        /// </summary>
        public override void WriteLine(string message)
        {
            Write(message + Environment.NewLine);
        }

        /// <summary>
        /// Renames "name.ext" to "name_1.ext", first moving "name_1.ext" on to "name_2.ext" and so
        /// on; the copy whose index would go past the cyclic count is deleted instead.
        /// </summary>
        public void ShiftLogFile(string strFile)
        {

            if (!File.Exists(strFile))
                return;

            string strDest;
            string strExt;
            UInt32 nIndex = 0;

            // Find the extension part of the filename (if any)
            int nPos = strFile.LastIndexOf('.');

            if (nPos == -1) // no extention
            {
                strDest = strFile;
                strExt = "";
            }
            else
            {
                strDest = strFile.Substring(0, nPos);
                strExt = strFile.Substring(nPos + 1);
            }

            // Check if this is an index file (previously shifted) or let
            // it be a new index file
            string strRoot;
            int nIndexPos = strDest.LastIndexOf('_');
            // A trailing "_<number>" marks an already shifted file; any other suffix after an
            // underscore, and the live file's own name, counts as part of the root name.
            if (strFile == m_strFile || nIndexPos == -1 || !UInt32.TryParse(strDest.Substring(nIndexPos + 1), out nIndex)) // no index
            {
                nIndex = 0;
                strRoot = strDest;
            }
            else
            {
                strRoot = strDest.Substring(0, nIndexPos);
            }

            nIndex++;

            string strNewName = strRoot + "_" + nIndex.ToString();
            if (strExt.Length > 0)
                strNewName += "." + strExt;

            // Example with 2 cyclic files: log_2.txt would become index 3, so it is deleted, then
            // log_1.txt moves to log_2.txt and log.txt to log_1.txt.
            if (nIndex <= m_nNumCyclicFiles)
            {  // do we even need to shift the file?


                // The deeper file is shifted first so the target name is free before File.Move,
                // which throws if the destination exists.
                ShiftLogFile(strNewName); // call recursive to possibly shift the index file

                // Remove the index file if we have reach the last index 
                // otherwise rename it to the next index

                // Rename the file
                File.Move(strFile, strNewName);

            }
            else
            {
                File.Delete(strFile);
            }
        }

    }
}
