/*
 * Starts the admin interface: it refuses to run unless the process is in the Administrators role.
 * It then either runs first-time setup through SetupForm when no auth file exists, or loads the
 * stored AuthData and asks for the password until it verifies or the dialog is cancelled. MainForm
 * opens only after one of these gates passes. Ui holds the shared message-box and button helpers.
 */
using System;
using System.IO;
using System.Security.Principal;
using System.Windows.Forms;

namespace FolderLock
{
    internal static class AdminProgram
    {
        [STAThread]
        private static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            // Checks the current process token, so a run without administrator rights stops here
            // before any file is touched.
            WindowsPrincipal p = new WindowsPrincipal(WindowsIdentity.GetCurrent());
            if (!p.IsInRole(WindowsBuiltInRole.Administrator))
            {
                MessageBox.Show("FolderLock je potřeba spustit jako správce.", "FolderLock",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            if (!File.Exists(Paths.AuthFile))
            {
                // Cancelling setup ends the program without opening MainForm.
                using (SetupForm sf = new SetupForm())
                    if (sf.ShowDialog() != DialogResult.OK) return;
            }
            else
            {
                AuthData a;
                // A missing file was ruled out above, so a read or parse failure here ends the
                // program instead of skipping the password prompt.
                try { a = Json.Read<AuthData>(Paths.AuthFile); }
                catch (Exception ex) { Ui.Error("Nelze načíst nastavení hesla: " + ex.Message); return; }
                using (PasswordForm pf = new PasswordForm("Zadejte heslo správce FolderLock", false))
                {
                    // The same form is shown again for each attempt: cancelling returns, and a
                    // wrong password shows an error and loops.
                    while (true)
                    {
                        if (pf.ShowDialog() != DialogResult.OK) return;
                        if (Password.Verify(pf.Password, a)) break;
                        Ui.Error("Nesprávné heslo.");
                    }
                }
            }
            Application.Run(new MainForm());
        }
    }

    internal static class Ui
    {
        public static void Error(string msg) { MessageBox.Show(msg, "FolderLock", MessageBoxButtons.OK, MessageBoxIcon.Error); }
        public static void Info(string msg) { MessageBox.Show(msg, "FolderLock", MessageBoxButtons.OK, MessageBoxIcon.Information); }
        public static bool Ask(string msg) { return MessageBox.Show(msg, "FolderLock", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes; }
        public static Button Btn(string text, EventHandler click)
        {
            // Top docking with a bottom margin stacks these buttons vertically in their container.
            Button b = new Button { Text = text, AutoSize = true, Padding = new Padding(6, 2, 6, 2), Margin = new Padding(0, 0, 0, 6), Dock = DockStyle.Top };
            b.Click += click;
            return b;
        }
    }
}
