/*
 * Exercises PasswordChecker's Ctrl+H-then-password unlock and TextBoxStreamWriter's output to a
 * RichTextBox or to a status file in a folder.
 */
using HWTCLib;
using System.IO;
using System.Windows.Forms;
using Xunit;

namespace HWTCTests
{
    public class FormsTests
    {
        static int Type(PasswordChecker checker, string keys)
        {
            int unlocked = 0;
            // Each char is cast to Keys; uppercase letters share their codes with Keys.A to
            // Keys.Z. AddKey returns 1 on unlock, so the sum counts unlocks.
            foreach (char key in keys)
                unlocked += checker.AddKey(new KeyEventArgs((Keys)key));
            return unlocked;
        }

        static readonly KeyEventArgs CtrlH = new KeyEventArgs(Keys.Control | Keys.H);

        [Fact]
        public void CtrlHThenThePasswordUnlocksOnce()
        {
            PasswordChecker checker = new PasswordChecker();
            // Without Ctrl+H first the password is ignored; after one unlock, a second password
            // needs Ctrl+H again.
            Assert.Equal(0, Type(checker, "HPASSWORD"));
            Assert.Equal(0, checker.AddKey(CtrlH));
            Assert.Equal(1, Type(checker, "PASSWORD"));
            Assert.Equal(0, Type(checker, "PASSWORD"));
        }

        [Fact]
        public void WrongSequenceResetsToWaitingForCtrlH()
        {
            PasswordChecker checker = new PasswordChecker();
            checker.AddKey(CtrlH);
            // A wrong key sends the checker back to waiting for Ctrl+H, so the correct password
            // alone no longer unlocks.
            Assert.Equal(0, Type(checker, "PASSWORX"));
            Assert.Equal(0, Type(checker, "PASSWORD"));
            checker.AddKey(CtrlH);
            Assert.Equal(1, Type(checker, "PASSWORD"));
        }

        [Fact]
        public void TextWrittenReachesTheRichTextBox()
        {
            Directory.SetCurrentDirectory(Pty.NewDir());
            using (RichTextBox box = new RichTextBox())
            {
                TextBoxStreamWriter writer = new TextBoxStreamWriter(box);
                writer.Write("valve open");
                // The format overload appends its formatted text after what the box already holds.
                writer.Write(" {0}%", 40);
                Assert.Equal("valve open 40%", box.Text);
            }
            string folder = Pty.NewDir();
            new TextBoxStreamWriter(folder).WriteLine("into folder");
            // The writer is never disposed and may still hold the file, so it is opened with
            // ReadWrite sharing.
            using (StreamReader file = new StreamReader(new FileStream(Path.Combine(folder, "hwtc_log_status.txt"), FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                Assert.Equal("into folder", file.ReadLine());
        }
    }
}
