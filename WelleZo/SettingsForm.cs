/*
 * A settings dialog that loads the current Settings values into its controls when it is built.
 * Accept writes all four back and saves them only when OK is clicked, so Cancel leaves Settings
 * untouched.
 */
using System;
using System.Windows.Forms;

namespace WelleZo
{
    // ── 설정 ────────────────────────────────────────────────────────
    public class SettingsForm : DialogBase
    {
        /// <summary>
        /// The order matches the combo items: 0 is automatic, 65001 is UTF-8, and 949 is CP949.
        /// </summary>
        static readonly int[] CodePages = { 0, 65001, 949 };

        readonly ComboBox cboCodePage;
        readonly CheckBox chkZipUtf8, chkPasswords, chkDelete;

        public SettingsForm() : base("설정 - WelleZo", 460, 290)
        {
            int y = 18;
            AddHeader("ZIP 파일 이름", 20, y); y += 28;
            AddLabel("이름 코드 페이지", 24, y, 110);
            cboCodePage = AddCombo(140, y, 200, new[] { "자동", "UTF-8", "한국어 CP949" }, false);
            // A stored code page not in the list makes IndexOf return -1, and Math.Max then
            // selects "자동".
            cboCodePage.SelectedIndex = Math.Max(0, Array.IndexOf(CodePages, Settings.CodePage));
            y += 34;
            chkZipUtf8 = AddCheck("새 ZIP 파일은 UTF-8 이름으로 만들기", 24, y, Settings.ZipUtf8);
            y += 40;

            AddHeader("비밀번호와 풀기", 20, y); y += 28;
            chkPasswords = AddCheck("비밀번호 관리자 사용 (저장한 비밀번호를 먼저 시도)", 24, y, Settings.UsePasswordManager);
            y += 28;
            chkDelete = AddCheck("압축을 푼 뒤 압축 파일을 휴지통으로", 24, y, Settings.DeleteArchiveAfterExtract);

            // The buttons sit a fixed distance above the bottom of the client area.
            Button ok = AddPrimary("확인", 252, ClientSize.Height - 52, 96);
            Button cancel = AddButton("취소", 356, ClientSize.Height - 52, 84, DialogResult.Cancel);
            AcceptButton = ok; CancelButton = cancel;
            ok.Click += delegate { Accept(); };
        }

        void Accept()
        {
            Settings.CodePage = CodePages[cboCodePage.SelectedIndex];
            Settings.ZipUtf8 = chkZipUtf8.Checked;
            Settings.UsePasswordManager = chkPasswords.Checked;
            Settings.DeleteArchiveAfterExtract = chkDelete.Checked;
            Settings.Save();
            // Setting DialogResult closes the modal dialog with OK, while the Cancel button closes
            // it through its own DialogResult.
            DialogResult = DialogResult.OK;
        }
    }
}
