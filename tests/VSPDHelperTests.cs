/*
 * Checks VSPDHelper against state the tests create. Driver detection reads Uninstall entries by
 * DisplayName, and the port list comes from subkeys of PortPairs. The port calls work from a pairs
 * file named by the VSPD_PAIRS_FILE environment variable. InstallVSPD runs a shell script passed
 * as the installer path. The tests share LocalMachine, so each sets up the registry state it needs
 * before asserting rather than relying on what another test left.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using CommonHelper;
using Microsoft.Win32;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Writes Mono's emulated registry (LocalMachine) and removes what it wrote.
    /// </summary>
    public class VSPDHelperTests
    {
        private const string Uninstall = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
        private const string PortPairs = @"SOFTWARE\Eltima\Virtual Serial Port Driver for Windows 6.0\PortPairs";

        /// <summary>Null removes the driver's entry; an uninstaller that cannot be started makes any run of it fail.</summary>
        private static void SetDriverEntry(string version, string uninstaller = "/no/such/uninstaller")
        {
            // Written on every call, removal included, so the lookup always has to pass over an
            // entry whose DisplayName does not match.
            Registry.LocalMachine.CreateSubKey(Uninstall + @"\Other").SetValue("DisplayName", "Other Program");
            if (version != null)
            {
                RegistryKey entry = Registry.LocalMachine.CreateSubKey(Uninstall + @"\VSPDTest");
                entry.SetValue("DisplayName", "Virtual Serial Port VSPDDriver " + version);
                entry.SetValue("UninstallString", uninstaller);
            }
            else
            {
                // The false argument makes removal quiet when the entry is already absent.
                Registry.LocalMachine.DeleteSubKeyTree(Uninstall + @"\VSPDTest", false);
            }
        }

        [Fact]
        public void InstalledVSPDLooksForTheDriverEntry()
        {
            // Removing first makes the false case independent of earlier tests; the entry is
            // removed again at the end.
            SetDriverEntry(null);
            Assert.False(new VSPDHelper().InstalledVSPD);
            SetDriverEntry("6.0");
            Assert.True(new VSPDHelper().InstalledVSPD);
            SetDriverEntry(null);
        }

        [Fact]
        public void GetVirtualPortListsPortPairs()
        {
            // Deleting the whole PortPairs key makes the empty case cover a missing key, not just
            // an empty one.
            Registry.LocalMachine.DeleteSubKeyTree(PortPairs, false);
            Assert.Empty(new VSPDHelper().GetVirtualPort);
            Registry.LocalMachine.CreateSubKey(PortPairs + @"\COM1_COM2");
            // Mono's registry keeps key names in lower case.
            Assert.Equal(new[] { "COM1_COM2" }, new VSPDHelper().GetVirtualPort, StringComparer.OrdinalIgnoreCase);
            Registry.LocalMachine.DeleteSubKeyTree(PortPairs, false);
        }

        [Fact]
        public void DriverCallsWorkOnTheHeldPortsOnly()
        {
            string pairs = Path.Combine(WelbenoTests.NewTempDir(), "pairs.txt");
            File.WriteAllText(pairs, "COM1 COM2\nCOM3 COM4\n");
            // The variable is process-wide and set before the helper is constructed.
            Environment.SetEnvironmentVariable("VSPD_PAIRS_FILE", pairs);
            var helper = new VSPDHelper();

            // Ports match regardless of case ("com4" finds COM4), and either end of a pair counts;
            // COM9 is in no line, so all three calls on it return false.
            Assert.True(helper.SetStrictBaudrate("COM1", true));
            Assert.True(helper.SetBreak("com4", false));
            Assert.True(helper.SetWiring("COM2", new Wiring { DTR = 1, OUT2 = 1 }));
            Assert.False(helper.SetStrictBaudrate("COM9", true));
            Assert.False(helper.SetBreak("COM9", true));
            Assert.False(helper.SetWiring("COM9", new Wiring()));

            // Deleting by one end ("com2") removes its pair's whole line and keeps the others;
            // COM1 went with it, so the next delete returns false.
            Assert.True(helper.DeletePair("com2"));
            Assert.Equal(new[] { "COM3 COM4" }, File.ReadAllLines(pairs));
            Assert.False(helper.DeletePair("COM1"));
            // DeleteAll leaves the file in place but empty.
            Assert.True(helper.DeleteAll());
            Assert.Equal("", File.ReadAllText(pairs));
        }

        /// <summary>
        /// InstallVSPD reports through InstallVSPDEvent, which may fire on another thread; the
        /// reset event waits up to 30 seconds, so installed is set before its value is read.
        /// </summary>
        private static bool Install(string installer)
        {
            var helper = new VSPDHelper();
            bool? installed = null;
            var done = new ManualResetEvent(false);
            helper.InstallVSPDEvent += (sender, result) => { installed = result; done.Set(); };
            helper.InstallVSPD(installer);
            Assert.True(done.WaitOne(30000));
            return installed.Value;
        }

        [Fact]
        public void InstallVSPDRunsTheInstallerAndClosesItsMonitor()
        {
            string dir = WelbenoTests.NewTempDir();
            string installer = Path.Combine(dir, "setup.sh");
            // The installer ends once its monitor runs, so an earlier monitor, killed but not yet reaped, is never taken for it.
            File.WriteAllText(installer, "#!/bin/sh\necho \"$1\" > \"" + dir + "/args\"\ncp /bin/sleep \"" + dir + "/VSPDMonitor\"\n\"" + dir + "/VSPDMonitor\" 60 &\n"
                + "until grep -q VSPDMonitor /proc/$!/comm; do sleep 0.05; done\necho $! > \"" + dir + "/pid\"\n");
            // The script records its first argument in "args", starts a copy of sleep named
            // VSPDMonitor in the background, waits until /proc shows that name, then writes its
            // pid; it is marked executable so it can be started directly.
            Process.Start("chmod", "+x " + installer).WaitForExit();

            SetDriverEntry("6.0");
            // With version 6.0 already registered the call reports success, yet no "args" file
            // appears, so the installer was not run.
            Assert.True(Install(installer));
            Assert.False(File.Exists(Path.Combine(dir, "args")));

            // An older driver is uninstalled and the installer still runs.
            SetDriverEntry("5.4", "/usr/bin/touch");
            // /usr/bin/touch as the old driver's uninstaller exits successfully, and the installer
            // then receives "/VERYSILENT".
            Assert.True(Install(installer));
            Assert.Equal("/VERYSILENT", File.ReadAllText(Path.Combine(dir, "args")).Trim());
            File.Delete(Path.Combine(dir, "args"));

            SetDriverEntry(null);
            // With no driver entry, an installer path that does not exist reports failure.
            Assert.False(Install(Path.Combine(dir, "missing.sh")));
            Assert.True(Install(installer));
            Assert.Equal("/VERYSILENT", File.ReadAllText(Path.Combine(dir, "args")).Trim());
            // Killed: gone, or a zombie that no one has reaped yet (SIGKILL lands asynchronously).
            string stat = "/proc/" + File.ReadAllText(Path.Combine(dir, "pid")).Trim() + "/stat";
            // The pid file names the monitor the script started; its /proc stat file vanishing, or
            // its third field reading "Z", shows it was killed within five seconds.
            MqttAliBaseTests.WaitFor(() => !File.Exists(stat) || File.ReadAllText(stat).Split(' ')[2] == "Z", 5000);
        }
    }
}
