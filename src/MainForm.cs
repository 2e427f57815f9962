/*
 * Shows the locked folder list and keeps it in step with a JSON config file on disk. Each action
 * first changes the folder ACLs through AclLocker, then the in-memory AppConfig, then saves it
 * through Save, which always calls Fill to rebuild the ListView. Every action returns an error
 * string or null, and the button handlers pass it to Report. The list items carry the same
 * FolderEntry objects that config.Folders holds, so a selected item can be handed straight back to
 * Remove or SetLocked.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace FolderLock
{
    internal class MainForm : Form
    {
        private AppConfig config = new AppConfig();
        internal readonly ListView List = new ListView { View = View.Details, FullRowSelect = true, MultiSelect = false, HideSelection = false, Dock = DockStyle.Fill };

        public MainForm()
        {
            Text = "FolderLock";
            StartPosition = FormStartPosition.CenterScreen;
            Size = new System.Drawing.Size(760, 420);
            List.Columns.Add("Složka", 460);
            List.Columns.Add("Síťová", 70);
            List.Columns.Add("Zamčeno", 70);
            FlowLayoutPanel buttons = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, Dock = DockStyle.Right, AutoSize = true, Padding = new Padding(6) };
            buttons.Controls.Add(Ui.Btn("Přidat složku…", (s, e) =>
            {
                using (FolderBrowserDialog d = new FolderBrowserDialog { Description = "Vyberte složku, kterou chcete zamykat." })
                    if (d.ShowDialog(this) == DialogResult.OK) Report(AddFolder(d.SelectedPath));
            }));
            buttons.Controls.Add(Ui.Btn("Odebrat", (s, e) =>
            {
                FolderEntry f = Selected;
                if (f != null && Ui.Ask("Odebrat složku " + f.Path + " ze seznamu?")) Report(Remove(f));
            }));
            buttons.Controls.Add(Ui.Btn("Zamknout", (s, e) => { if (Selected != null) Report(SetLocked(Selected, true)); }));
            buttons.Controls.Add(Ui.Btn("Odemknout", (s, e) => { if (Selected != null) Report(SetLocked(Selected, false)); }));
            Controls.Add(List);
            Controls.Add(buttons);
            Load += (s, e) => Report(LoadConfig());
        }

        private FolderEntry Selected
        {
            // Tag holds the FolderEntry instance that Fill took from config.Folders, so removing
            // it from the list by reference works.
            get { return List.SelectedItems.Count == 0 ? null : (FolderEntry)List.SelectedItems[0].Tag; }
        }

        private static void Report(string err)
        {
            if (err != null) Ui.Error(err);
        }

        // The methods below return an error message, or null on success.
        internal string LoadConfig()
        {
            // If Json.Read throws, config keeps its previous value and the list is not refilled.
            try { config = File.Exists(Paths.ConfigFile) ? Json.Read<AppConfig>(Paths.ConfigFile) : new AppConfig(); }
            catch (Exception ex) { return "Nelze načíst seznam složek: " + ex.Message; }
            // A file such as "{}" leaves Folders null, and later code assumes the list exists.
            if (config.Folders == null) config.Folders = new List<FolderEntry>();
            Fill();
            return null;
        }

        internal string AddFolder(string path)
        {
            string p = PathUtil.Normalize(path);
            // IsUnder(p, f.Path) refuses a path equal to or inside an entry that is already
            // listed. For example, c:\data\a is refused when c:\data is listed, but c:\database is
            // not.
            FolderEntry hit = config.Folders.FirstOrDefault(f => PathUtil.IsUnder(p, f.Path));
            if (hit != null) return "Složka " + p + " už je v seznamu nebo leží v zamykané složce " + hit.Path + ".";
            config.Folders.Add(new FolderEntry { Path = p, IsNetwork = PathUtil.LooksNetwork(p) });
            return Save();
        }

        internal string Remove(FolderEntry f)
        {
            // Unlocking comes first. If it fails, the entry stays listed and still flagged as
            // locked.
            if (f.Locked)
            {
                string err = SetLocked(f, false);
                if (err != null) return err;
            }
            config.Folders.Remove(f);
            return Save();
        }

        internal string SetLocked(FolderEntry f, bool locked)
        {
            try
            {
                if (locked) AclLocker.Lock(f.Path);
                else AclLocker.Unlock(f.Path);
            }
            catch (Exception ex) { return "Složku " + f.Path + " nelze " + (locked ? "zamknout: " : "odemknout: ") + ex.Message; }
            // The flag changes only after the ACL call succeeds. On failure the method returns
            // before Save, so the file on disk is left as it was.
            f.Locked = locked;
            return Save();
        }

        private string Save()
        {
            string err = null;
            try
            {
                Directory.CreateDirectory(Paths.DataDir);
                Json.Write(Paths.ConfigFile, config);
            }
            catch (Exception ex) { err = "Nelze uložit seznam složek: " + ex.Message; }
            // The list is rebuilt even when writing failed, so the view shows the in-memory state,
            // which can then differ from the file.
            Fill();
            return err;
        }

        private void Fill()
        {
            List.Items.Clear();
            // The third column asks AclLocker for the folder's current state and does not use the
            // saved Locked flag.
            foreach (FolderEntry f in config.Folders)
                List.Items.Add(new ListViewItem(new[] { f.Path, f.IsNetwork ? "ano" : "ne", AclLocker.IsLocked(f.Path) ? "ano" : "ne" }) { Tag = f });
        }
    }
}
