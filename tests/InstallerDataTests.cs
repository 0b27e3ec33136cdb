/*
 * Loads the installer.xml next to the test assembly and checks its shape: one Redist package with
 * a single run-action file, and other packages whose files download and unpack into the install
 * folder.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace Ra3.Installer.Tests
{
    public class InstallerDataTests
    {
        [Fact]
        public void LoadReadsTheShippedComponentsAndTheirActions()
        {
            // The file is read from the test output directory, so installer.xml must be copied
            // there at build time.
            var data = InstallerData.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "installer.xml"));

            var redist = data.Packages.Single(pkg => pkg.ID == "Redist").Files.Single();
            Assert.Equal("DotNET", redist.ID);
            Assert.Equal("Run", redist.Actions.Single().Type);
            Assert.Equal("{DownloadFolder}", redist.Actions.Single().Directory);
            Assert.NotEmpty(redist.Actions.Single().Command);

            var files = data.Packages.Where(pkg => pkg.ID != "Redist").SelectMany(pkg => pkg.Files).ToList();
            Assert.Equal(new[] { "RA3", "RA3Movie" }, files.Select(file => file.ID));
            // This depends on file order: the second non-Redist file, RA3Movie, must use BT.
            Assert.Equal("BT", files[1].DownloadMethod);
            foreach (var file in files)
            {
                Assert.True(file.IsSelected);
                // long.Parse throws if the size is not a whole number, which also fails the test.
                Assert.True(long.Parse(file.DownloadSizeMB) > 0);
                // 32 characters matches a hex-encoded MD5 digest.
                Assert.Equal(32, file.MD5.Length);
                Assert.StartsWith("{DownloadFolder}", file.DownloadPath);
                Assert.Equal("Unpack", file.Actions.Single().Type);
                Assert.Equal("{InstallFolder}", file.Actions.Single().Directory);
            }
        }
    }
}
