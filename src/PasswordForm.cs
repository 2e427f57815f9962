/*
 * Shows a modal password prompt that can optionally ask for the password twice. The OK button runs
 * the virtual Accept, and the dialog closes with OK only when Accept returns null. Otherwise an
 * error is shown and the dialog stays open. SetupForm adds to Accept: after the base checks pass,
 * it writes a record built by Password.Create to the auth file, so a failed write also keeps the
 * dialog open.
 */
using System;
using System.IO;
using System.Windows.Forms;

namespace FolderLock
{
    internal class PasswordForm : Form
    {
        internal readonly TextBox PasswordBox = new TextBox { UseSystemPasswordChar = true, Width = 300 };
        // Null unless the dialog asks for the password twice.
        internal readonly TextBox RepeatBox;

        public string Password { get { return PasswordBox.Text; } }

        public PasswordForm(string prompt, bool confirm)
        {
            Text = "FolderLock";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;
            FlowLayoutPanel p = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true, Padding = new Padding(10) };
            p.Controls.Add(new Label { Text = prompt, AutoSize = true });
            p.Controls.Add(PasswordBox);
            if (confirm)
            {
                RepeatBox = new TextBox { UseSystemPasswordChar = true, Width = 300 };
                p.Controls.Add(new Label { Text = "Heslo znovu:", AutoSize = true });
                p.Controls.Add(RepeatBox);
            }
            Button ok = Ui.Btn("OK", (s, e) =>
            {
                string err = Accept();
                // Leaving DialogResult unset keeps the modal dialog open for another try.
                if (err != null) Ui.Error(err);
                else DialogResult = DialogResult.OK;
            });
            Button cancel = Ui.Btn("Zrušit", (s, e) => DialogResult = DialogResult.Cancel);
            p.Controls.Add(ok);
            p.Controls.Add(cancel);
            Controls.Add(p);
            // Enter triggers the OK handler and Esc the Cancel handler.
            AcceptButton = ok;
            CancelButton = cancel;
        }

        // AdminProgram shows the same dialog again after a wrong password: it starts empty, with the
        // cursor in the box.
        protected override void OnVisibleChanged(EventArgs e)
        {
            base.OnVisibleChanged(e);
            // The box is cleared only when the dialog becomes visible, so Password can still be
            // read after it closes.
            if (!Visible) return;
            PasswordBox.Clear();
            ActiveControl = PasswordBox;
        }

        /// <summary>
        /// Returns why the entry is refused, or null when the dialog may close with OK.
        /// </summary>
        internal virtual string Accept()
        {
            // Without a repeat box, any text, even empty, is accepted here. Checking it against
            // the stored password is left to the caller.
            if (RepeatBox == null) return null;
            if (Password.Length == 0) return "Heslo nesmí být prázdné.";
            return Password == RepeatBox.Text ? null : "Zadaná hesla se neshodují.";
        }
    }

    internal class SetupForm : PasswordForm
    {
        public SetupForm() : base("Zvolte heslo správce FolderLock", true) { }

        internal override string Accept()
        {
            string err = base.Accept();
            if (err != null) return err;
            try
            {
                Directory.CreateDirectory(Paths.AuthDir);
                // Inside this class the name Password means the inherited property, so the type
                // has to be named with its namespace.
                Json.Write(Paths.AuthFile, FolderLock.Password.Create(Password));
                return null;
            }
            catch (Exception ex) { return "Nelze uložit heslo: " + ex.Message; }
        }
    }
}
