/*
 * Checks first-run password setup and the login check by setting the dialog's text boxes and
 * calling Accept directly, without showing any window. The tests read the saved auth and config
 * files back through Json and Paths. They also pin down two behaviours of Json: it throws on
 * unreadable input, and it overwrites a file without leaving a temporary file behind.
 */
using System;
using System.IO;
using Xunit;

namespace FolderLock.Tests
{
    public class StartTests : DataDirTest
    {
        /// <summary>
        /// Accept is called without the dialog ever being shown, so it runs exactly as the OK
        /// button would.
        /// </summary>
        private static string Setup(string pw, string repeat)
        {
            using (SetupForm f = new SetupForm())
            {
                f.PasswordBox.Text = pw;
                f.RepeatBox.Text = repeat;
                return f.Accept();
            }
        }

        [Fact]
        public void FirstRunStoresSaltedHashOnly()
        {
            Assert.Null(Setup("tajne heslo", "tajne heslo"));
            string json = File.ReadAllText(Paths.AuthFile);
            // The password text must not appear anywhere in the saved file, only the salt, hash
            // and iteration count.
            Assert.DoesNotContain("tajne", json);
            AuthData a = Json.Read<AuthData>(Paths.AuthFile);
            Assert.True(a.Salt.Length > 0 && a.Hash.Length > 0 && a.Iterations > 0);
        }

        [Fact]
        public void FirstRunRefusesEmptyOrMismatchedPassword()
        {
            Assert.NotNull(Setup("", ""));
            Assert.NotNull(Setup("heslo1", "heslo2"));
            // Neither refused attempt may create the auth file.
            Assert.False(File.Exists(Paths.AuthFile));
        }

        [Fact]
        public void LoginAcceptsOnlyTheStoredPassword()
        {
            Setup("spravne", "spravne");
            AuthData a = Json.Read<AuthData>(Paths.AuthFile);
            using (PasswordForm pf = new PasswordForm("Zadejte heslo", false))
            {
                pf.PasswordBox.Text = "spatne";
                // A single-box dialog accepts a wrong password too. Only Password.Verify against
                // the stored record tells them apart.
                Assert.Null(pf.Accept());
                Assert.False(Password.Verify(pf.Password, a));
                pf.PasswordBox.Text = "spravne";
                Assert.True(Password.Verify(pf.Password, a));
            }
        }

        [Fact]
        public void UnreadableAuthFileThrows()
        {
            Directory.CreateDirectory(Paths.AuthDir);
            File.WriteAllText(Paths.AuthFile, "{nejde o json");
            // Json.Read throws on malformed input instead of returning a default object.
            Assert.ThrowsAny<Exception>(() => Json.Read<AuthData>(Paths.AuthFile));
        }

        [Fact]
        public void JsonWriteReplacesExistingFile()
        {
            Directory.CreateDirectory(Paths.DataDir);
            Json.Write(Paths.ConfigFile, new AppConfig());
            AppConfig c = new AppConfig();
            c.Folders.Add(new FolderEntry { Path = @"\\srv\share", IsNetwork = true });
            Json.Write(Paths.ConfigFile, c);
            FolderEntry e = Assert.Single(Json.Read<AppConfig>(Paths.ConfigFile).Folders);
            Assert.Equal(@"\\srv\share", e.Path);
            Assert.True(e.IsNetwork);
            // Writing over an existing file succeeds, and no ".tmp" file is left next to it.
            Assert.False(File.Exists(Paths.ConfigFile + ".tmp"));
        }
    }
}
