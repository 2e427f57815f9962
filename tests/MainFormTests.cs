/*
 * Exercises MainForm's load, add, remove and lock actions without showing the form, by calling its
 * internal methods directly and reading the config file back from Paths.ConfigFile. Locking uses a
 * folder that does not exist, so the ACL calls fail, which lets the tests check the error paths.
 * The last test pins down the PathUtil.IsUnder matching that AddFolder relies on to refuse
 * duplicates.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace FolderLock.Tests
{
    public class MainFormTests : DataDirTest
    {
        // A folder that does not exist: locking and unlocking it fail on Windows as under Mono.
        private const string Missing = "/nonexistent/folderlock-test";

        private static AppConfig Saved()
        {
            return Json.Read<AppConfig>(Paths.ConfigFile);
        }

        private static void WriteConfig(string json)
        {
            Directory.CreateDirectory(Paths.DataDir);
            File.WriteAllText(Paths.ConfigFile, json);
        }

        [Fact]
        public void ListShowsSavedFolders()
        {
            using (MainForm f = new MainForm())
            {
                // With no config file yet, loading gives an empty list rather than an error.
                Assert.Null(f.LoadConfig());
                Assert.Empty(f.List.Items);
                WriteConfig("{}");
                Assert.Null(f.LoadConfig());
                Assert.Empty(f.List.Items);
                // The C# string and the JSON both escape the backslashes, so the stored path is
                // \\srv\share.
                WriteConfig("{\"Folders\":[{\"Path\":\"\\\\\\\\srv\\\\share\",\"IsNetwork\":true,\"Locked\":false}]}");
                Assert.Null(f.LoadConfig());
                Assert.Equal(new[] { @"\\srv\share", "ano", "ne" },
                    new[] { 0, 1, 2 }.Select(i => f.List.Items[0].SubItems[i].Text));
                // Truncated JSON makes Json.Read throw, which LoadConfig reports as an error
                // string.
                WriteConfig("{\"Folders\":");
                Assert.NotNull(f.LoadConfig());
            }
        }

        [Fact]
        public void AddSavesNewFolderAndRefusesListedOne()
        {
            using (MainForm f = new MainForm())
            {
                f.LoadConfig();
                Assert.Null(f.AddFolder(Missing));
                FolderEntry e = Assert.Single(Saved().Folders);
                Assert.Equal(PathUtil.Normalize(Missing), e.Path);
                Assert.False(e.Locked || e.IsNetwork);
                // The same path counts as under itself, so the second add is refused and the file
                // and list keep one entry.
                Assert.NotNull(f.AddFolder(Missing));
                Assert.Single(Saved().Folders);
                Assert.Single(f.List.Items);
            }
        }

        [Fact]
        public void RemoveDropsFolderButKeepsOneThatCannotBeUnlocked()
        {
            WriteConfig("{\"Folders\":[{\"Path\":\"/a\",\"Locked\":false},{\"Path\":\"/b\",\"Locked\":true}]}");
            using (MainForm f = new MainForm())
            {
                f.LoadConfig();
                Assert.Null(f.Remove((FolderEntry)f.List.Items[0].Tag));
                // After /a is removed, the only item left is /b. Its unlock fails, so it stays
                // listed and still flagged as locked.
                FolderEntry locked = (FolderEntry)f.List.Items[0].Tag;
                Assert.NotNull(f.Remove(locked));
                Assert.True(Assert.Single(Saved().Folders).Locked);
            }
        }

        [Fact]
        public void FailedLockChangesNothing()
        {
            using (MainForm f = new MainForm())
            {
                f.LoadConfig();
                f.AddFolder(Missing);
                // Comparing the raw file text shows that Save was never reached.
                string before = File.ReadAllText(Paths.ConfigFile);
                FolderEntry e = (FolderEntry)f.List.Items[0].Tag;
                Assert.NotNull(f.SetLocked(e, true));
                Assert.False(e.Locked);
                Assert.Equal(before, File.ReadAllText(Paths.ConfigFile));
            }
        }

        [Fact]
        public void IsUnderRulesForAdd()
        {
            Assert.True(PathUtil.IsUnder(@"c:\data", @"c:\data"));
            Assert.True(PathUtil.IsUnder(@"c:\data\a", @"c:\data"));
            // A shared prefix alone is not enough. The match has to end at a path separator.
            Assert.False(PathUtil.IsUnder(@"c:\database", @"c:\data"));
            // A server name with a domain suffix matches its short name, while a different share
            // name on the same server does not.
            Assert.True(PathUtil.IsUnder(@"\\srv.firma.local\share\a", @"\\srv\share"));
            Assert.False(PathUtil.IsUnder(@"\\srv\share2", @"\\srv\share"));
        }
    }
}
