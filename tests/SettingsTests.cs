/*
 * Tests that options changed through the settings dialog are saved and change behaviour elsewhere:
 * the zip code page reaches the archiver's arguments, UTF-8 names become the compress dialog
 * default, the password manager can be turned off, and volumes are deleted after extraction. Each
 * test changes settings only through Change, which presses the dialog's accept button. Dispose
 * then restores the defaults and saves them, so later tests start from the same state.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace WelleZo.Tests
{
    public class SettingsTests : IDisposable
    {
        // 대화상자에서 바꾸고 확인을 누른다.
        static void Change(Action<SettingsForm> change)
        {
            using (var f = new SettingsForm())
            {
                f.Show();
                change(f);
                ((Button)f.AcceptButton).PerformClick();
                Assert.Equal(DialogResult.OK, f.DialogResult);
            }
        }

        /// <summary>
        /// Sets the first check box whose label contains the given text, so callers can match on a
        /// fragment of the visible label.
        /// </summary>
        static void Check(SettingsForm f, string text, bool on) { H.Find<CheckBox>(f, c => c.Text.Contains(text)).Checked = on; }

        public void Dispose()
        {
            // xUnit calls this after every test in the class; saving makes the stored file match
            // the reset values as well.
            Settings.CodePage = 0; Settings.ZipUtf8 = false; Settings.UsePasswordManager = true; Settings.DeleteArchiveAfterExtract = false;
            Settings.Save();
        }

        [Fact]
        public void CodePageIsSavedAndPassedToSevenZip()
        {
            // The predicate accepts any combo box, so this picks the first one found and selects
            // its third entry, which the next assertion expects to read back as 949.
            Change(f => H.Find<ComboBox>(f, c => true).SelectedIndex = 2);
            typeof(Settings).GetField("values", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);   // 다음 실행처럼 파일에서 다시 읽는다
            Assert.Equal(949, Settings.CodePage);

            // CommonArgs is private and is called through reflection with an archive name; the
            // list it returns must carry the code page as a -mcp switch.
            var args = (System.Collections.Generic.List<string>)typeof(SevenZip).GetMethod("CommonArgs", BindingFlags.NonPublic | BindingFlags.Static)
                                                                               .Invoke(null, new object[] { "a.zip" });
            Assert.Contains("-mcp=949", args);
        }

        [Fact]
        public void Utf8NamesStartTheCompressDialogOnUtf8()
        {
            Change(f => Check(f, "UTF-8", true));
            Assert.Equal("utf8", new CompressOptions().ZipNames);
            // The dialog is opened on one newly written file with the zip format, and its
            // name-encoding combo box, found by its UTF-8 item, must start on index 1.
            using (var f = new CompressForm(new System.Collections.Generic.List<string> { H.Write(H.NewDir(), "a.txt", "a") }, "zip"))
                Assert.Equal(1, H.Find<ComboBox>(f, c => c.Items.Contains("UTF-8 (macOS·리눅스 호환)")).SelectedIndex);
        }

        [Fact]
        public void PasswordManagerOffMakesHzipAskAgain()
        {
            string d = H.NewDir();
            File.WriteAllBytes(Path.Combine(d, "s.egg"), Egg.Build(new EggItem { Name = "s.txt", Data = new byte[] { 1, 2, 3 }, Password = "saved-pw" }));
            PasswordStore.Remember("saved-pw");
            // While the password is remembered, extraction succeeds with exit code 0.
            Assert.Equal(0, H.Hzip(d, "t", "s.egg").code);

            Change(f => Check(f, "비밀번호 관리자", false));
            var (code, output) = H.Hzip(d, "t", "s.egg");
            // With the manager off, the stored password is not used, so hzip exits with 3 and its
            // output mentions the password.
            Assert.Equal(3, code);
            Assert.Contains("비밀번호", output);
        }

        [Fact]
        public void DeleteAfterExtractRemovesEveryVolume()
        {
            Change(f => Check(f, "휴지통", true));
            string d = JobTests.SplitArchive();

            // Extracting from the first volume must restore the data and, with the recycle-bin
            // option on, remove every a.7z.* volume, not only the one passed.
            Assert.Equal(0, H.Verb(d, "/x-smart", "a.7z.001"));

            Assert.Equal(JobTests.Data, File.ReadAllBytes(Path.Combine(d, "data.bin")));
            Assert.Empty(Directory.GetFiles(d, "a.7z.*"));
        }
    }
}
