/*
 * Tests ZipFileHelper.Unzip and cmdHelper in fresh temp directories. An archive built with
 * System.IO.Compression is extracted with and without clearing the target. Label text is written
 * as UTF-8 without a byte-order mark, and ExcuteCMD is checked through a shell script that leaves
 * a file behind.
 */
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using CommonHelper;
using Xunit;

namespace Tests
{
    public class ZipAndCmdTests
    {
        [Fact]
        public void UnzipExtractsThroughWinRar()
        {
            string dir = WelbenoTests.NewTempDir();
            string source = Directory.CreateDirectory(Path.Combine(dir, "src", "inner")).FullName;
            File.WriteAllText(Path.Combine(source, "a.txt"), "alpha");
            string zip = Path.Combine(dir, "a.zip");
            // Without the base directory, the archive's entry is a.txt inside "inner".
            ZipFile.CreateFromDirectory(Path.Combine(dir, "src"), zip);
            string target = Path.Combine(dir, "out");
            Directory.CreateDirectory(target);
            File.WriteAllText(Path.Combine(target, "old.txt"), "old");

            // Passing false keeps old.txt, the file already in the target.
            Assert.True(ZipFileHelper.Unzip(target, zip, false));
            Assert.Equal("alpha", File.ReadAllText(Path.Combine(target, "a.txt")));
            Assert.True(File.Exists(Path.Combine(target, "old.txt")));

            // By default the target is cleared first, and the file from "inner" lands directly in
            // the target, so a.txt is its only file.
            Assert.True(ZipFileHelper.Unzip(target, zip));
            Assert.Equal(new[] { Path.Combine(target, "a.txt") }, Directory.GetFiles(target));

            // A missing archive and a file that is not a zip both give false.
            Assert.False(ZipFileHelper.Unzip(target, zip + ".missing"));
            File.WriteAllText(zip, "not a zip");
            Assert.False(ZipFileHelper.Unzip(target, zip));
        }

        [Fact]
        public void WriteCMDContentWritesUtf8()
        {
            string file = Path.Combine(WelbenoTests.NewTempDir(), "label.cmd");
            File.WriteAllText(file, "old");
            Assert.True(cmdHelper.WriteCMDContent("^XA^FD扫码^FS^XZ", file));
            Assert.Equal("^XA^FD扫码^FS^XZ", File.ReadAllText(file));
            // The first byte being '^' shows no byte-order mark was written.
            Assert.Equal((byte)'^', File.ReadAllBytes(file)[0]);
            // A path below a regular file cannot be created, so the write reports false.
            Assert.False(cmdHelper.WriteCMDContent("x", Path.Combine(file, "no", "dir")));
        }

        [Fact]
        public void ExcuteCMDRunsTheFile()
        {
            string dir = WelbenoTests.NewTempDir();
            string script = Path.Combine(dir, "run.sh");
            File.WriteAllText(script, "#!/bin/sh\necho ran > \"" + Path.Combine(dir, "done.txt") + "\"\n");
            Process.Start("chmod", "+x " + script).WaitForExit();

            // ExcuteCMD may return before the script finishes, hence the wait for done.txt.
            Assert.True(cmdHelper.ExcuteCMD(script));
            MqttAliBaseTests.WaitFor(() => File.Exists(Path.Combine(dir, "done.txt")));
            Assert.False(cmdHelper.ExcuteCMD(script + ".missing"));
        }
    }
}
