/*
 * Builds the modal password prompt for an archive. The caller reads Password after ShowDialog
 * returns OK. When the save box is ticked, the OK click passes the typed text to
 * PasswordStore.Remember before the dialog closes. The wrong flag switches the message text and
 * turns it red, so a retry prompt looks different from the first prompt.
 */
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace WelleZo
{
    /// <summary>비밀번호 입력.</summary>
    public class PasswordForm : Form
    {
        private readonly TextBox txt;
        private readonly CheckBox chkSave;

        /// <summary>
        /// Reads the text box directly, so it holds whatever was typed even after Cancel; callers
        /// check the dialog result first, as JobContext.AskPassword does.
        /// </summary>
        public string Password { get { return txt.Text; } }

        public PasswordForm(string archive, bool wrong)
        {
            AutoScaleDimensions = new SizeF(96, 96);
            AutoScaleMode = AutoScaleMode.Dpi;
            Text = "비밀번호 입력";
            Icon = Util.AppIcon;
            Font = Util.UiFont(9.0f);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(420, 190);
            ShowInTaskbar = false;
            TopMost = true;

            var pic = new PictureBox { Image = Util.Glyph((char)0xE72E, 40, Color.FromArgb(0x4f, 0x46, 0xe5)), Location = new Point(16, 16), Size = new Size(40, 40) };
            var lbl = new Label { Text = (wrong ? "비밀번호가 틀렸습니다. 다시 입력하세요.\n" : "이 압축 파일은 비밀번호로 보호되어 있습니다.\n") + Path.GetFileName(archive),
                                  Location = new Point(68, 16), Size = new Size(340, 44), AutoEllipsis = true, ForeColor = wrong ? Color.Firebrick : SystemColors.ControlText };
            txt = new TextBox { Location = new Point(68, 68), Size = new Size(336, 24), UseSystemPasswordChar = true };
            var chkShow = new CheckBox { Text = "비밀번호 표시", Location = new Point(68, 100), AutoSize = true };
            // Masking is the inverse of the checkbox state, so unticking it masks the text again.
            chkShow.CheckedChanged += delegate { txt.UseSystemPasswordChar = !chkShow.Checked; };
            // Starts from the UsePasswordManager setting. Remember checks that setting again, so
            // when the setting is off, ticking the box does not store anything.
            chkSave = new CheckBox { Text = "비밀번호 관리자에 저장", Location = new Point(200, 100), AutoSize = true, Checked = Settings.UsePasswordManager };
            var ok = new Button { Text = "확인", DialogResult = DialogResult.OK, Location = new Point(228, 144), Size = new Size(84, 30) };
            var cancel = new Button { Text = "취소", DialogResult = DialogResult.Cancel, Location = new Point(320, 144), Size = new Size(84, 30) };
            AcceptButton = ok;
            CancelButton = cancel;
            // Runs during the OK click itself, before the form closes with DialogResult.OK, so the
            // password is stored before the caller tries it on the archive.
            ok.Click += delegate { if (chkSave.Checked) PasswordStore.Remember(txt.Text); };
            Controls.AddRange(new Control[] { pic, lbl, txt, chkShow, chkSave, ok, cancel });
        }
    }
}
