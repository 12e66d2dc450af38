/*
 * Tests helpers that need no database: the appSettings lookup in AppConfig,
 * FilesOperation.SaveFile and FilesOperation.copyDirectory, each cleaning up its files in a
 * finally block. The assembly attribute turns off parallel test runs for the whole test assembly,
 * which DatabaseTests needs because it sets static DB fields and shares a Log folder.
 */
using System;
using System.Collections;
using System.IO;
using DataBackupRestore;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DataBackupRestore.Tests
{
    public class FilesAndConfigTests
    {
        private static readonly string BaseDirectory = AppDomain.CurrentDomain.BaseDirectory;

        [Fact]
        public void GetAppConfigValueReadsAutoScaleConfigThenAutoWeighingSystemConfigElseEmpty()
        {
            string autoScale = BaseDirectory + "AutoScale.exe.config";
            string autoWeighing = BaseDirectory + "AutoWeighingSystem.exe.config";
            string config = "<configuration><appSettings><add key=\"Other\" value=\"x\"/><add key=\"DBIP\" value=\"{0}\"/></appSettings></configuration>";
            try
            {
                // With no file the result is empty; with only the AutoWeighingSystem file its
                // value is used; once AutoScale.exe.config exists too its value wins, and other
                // keys are read from it the same way.
                Assert.Equal(string.Empty, new AppConfig().GetAppConfigValue("DBIP"));
                File.WriteAllText(autoWeighing, string.Format(config, "127.0.0.2"));
                Assert.Equal("127.0.0.2", new AppConfig().GetAppConfigValue("DBIP"));
                File.WriteAllText(autoScale, string.Format(config, "127.0.0.1,1433"));
                Assert.Equal("127.0.0.1,1433", new AppConfig().GetAppConfigValue("DBIP"));
                Assert.Equal("x", new AppConfig().GetAppConfigValue("Other"));
            }
            finally
            {
                // File.Delete does nothing for a file that was never written, so cleanup works
                // wherever the try stopped.
                File.Delete(autoScale);
                File.Delete(autoWeighing);
            }
        }

        [Fact]
        public void SaveFileAppendsInAFolderItCreates()
        {
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString()) + Path.DirectorySeparatorChar;
            try
            {
                // The folder doesn't exist yet; SaveFile creates it, accepts it with or without
                // the trailing separator, and appends rather than overwrites.
                Assert.True(new FilesOperation().SaveFile(folder, "a.txt", "one"));
                Assert.True(new FilesOperation().SaveFile(folder.TrimEnd(Path.DirectorySeparatorChar), "a.txt", "two"));
                Assert.Equal("onetwo", File.ReadAllText(folder + "a.txt"));
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void CopyDirectoryCopiesSubFolders()
        {
            string root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            try
            {
                Directory.CreateDirectory(Path.Combine(root, "src", "sub"));
                File.WriteAllText(Path.Combine(root, "src", "a.txt"), "a");
                File.WriteAllText(Path.Combine(root, "src", "sub", "b.txt"), "b");
                // The destination doesn't exist beforehand; the asserts check files both at the
                // top level and one subfolder down.
                FilesOperation.copyDirectory(Path.Combine(root, "src"), Path.Combine(root, "dst"));
                Assert.Equal("a", File.ReadAllText(Path.Combine(root, "dst", "a.txt")));
                Assert.Equal("b", File.ReadAllText(Path.Combine(root, "dst", "sub", "b.txt")));
            }
            finally
            {
                Directory.Delete(root, true);
            }
        }
    }
}
