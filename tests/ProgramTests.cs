/*
 * Exercises the uninstall program end to end. The static constructor prepares the temporary
 * folder, environment and recorder script once, and the instance constructor resets the registry
 * and the recorded arguments before every test. Entry seeds the uninstall entries, and Run invokes
 * the program while a timer answers its message boxes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace uninstall.Tests
{
    // Each test starts the program through its entry point, with MONO_REGISTRY_PATH at a store in
    // a temporary folder, emptied before each test, and, ahead of stubs/ on PATH, a recorder named
    // VSTOInstaller.exe that writes its arguments to a file.
    public class ProgramTests
    {
        /// <summary>
        /// The process id in the folder name keeps concurrent test runs on one machine apart.
        /// </summary>
        static readonly string Dir = Path.Combine(Path.GetTempPath(), "uninstall-tests-" + Process.GetCurrentProcess().Id);
        static readonly string Recorded = Path.Combine(Dir, "args");
        /// <summary>
        /// Leading and trailing backslashes let hive + Key + key form a path such as
        /// "S-1-5-21-1\Software\...\Uninstall\MLP_PPT".
        /// </summary>
        const string Key = @"\Software\Microsoft\Windows\CurrentVersion\Uninstall\";

        static ProgramTests()
        {
            Directory.CreateDirectory(Dir);
            // This is set in the static constructor, so it is in place before any test touches
            // Registry.
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Dir, "registry"));
            string stubs = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs"));
            // Dir comes first on this colon-separated PATH, so the recorder is found before any
            // VSTOInstaller.exe in stubs.
            Environment.SetEnvironmentVariable("PATH", Dir + ":" + stubs + ":" + Environment.GetEnvironmentVariable("PATH"));
            string recorder = Path.Combine(Dir, "VSTOInstaller.exe");
            File.WriteAllText(recorder, "#!/bin/sh\necho \"$*\" > '" + Recorded + "'\n");
            // Waiting for chmod makes the script executable before any test runs.
            Process.Start("chmod", "+x " + recorder).WaitForExit();
        }

        public ProgramTests()
        {
            // Every hive is deleted, not only those a test created, so each test starts from an
            // empty store.
            foreach (string hive in Registry.Users.GetSubKeyNames())
                Registry.Users.DeleteSubKeyTree(hive);
            // File.Delete does not throw when the file is absent, which covers tests that left no
            // record.
            File.Delete(Recorded);
        }

        static void Entry(string hive, string key, string name, string command, string releaseType = null)
        {
            using (RegistryKey k = Registry.Users.CreateSubKey(hive + Key + key))
            {
                k.SetValue("DisplayName", name);
                k.SetValue("UninstallString", command);
                // ReleaseType is written only when given, so plain entries carry no such value.
                if (releaseType != null)
                    k.SetValue("ReleaseType", releaseType);
            }
        }

        // Runs the program, answering each message box it shows after calling first; returns the
        // boxes' captions.
        static List<string> Run(DialogResult answer, Action first = null)
        {
            var captions = new List<string>();
            using (var timer = new Timer { Interval = 100 })
            {
                // The tick reads each box from Application.OpenForms, so it needs the boxes to be
                // listed there.
                timer.Tick += (s, e) =>
                {
                    // ToArray copies the list, because closing a form while enumerating would
                    // change the collection.
                    foreach (Form f in Application.OpenForms.Cast<Form>().ToArray())
                    {
                        first?.Invoke();
                        captions.Add(f.Text);
                        // Setting DialogResult closes the modal box with that answer.
                        f.DialogResult = answer;
                    }
                };
                timer.Start();
                // The entry point runs synchronously on this thread, so ticks arrive during its
                // message loops and captions is complete on return.
                System.Reflection.Assembly.Load("uninstall").EntryPoint.Invoke(null, new object[] { new string[0] });
            }
            return captions;
        }

        [Fact]
        public void Uninstall_RunsTheEntrysCommand_PassingOverAHiveWithoutTheKey()
        {
            // Mono lists S-1-5-21-2 first here, so the hive without the key is passed first.
            Registry.Users.CreateSubKey(@"S-1-5-21-2\Software").Close();
            Entry("S-1-5-21-1", "MLP_PPT", "MLP_PPT", "VSTOInstaller.exe /Uninstall file:///C:/a/MLP_PPT.vsto");

            // An empty list means no box was shown.
            Assert.Empty(Run(DialogResult.OK));
            Assert.Equal("/Uninstall file:///C:/a/MLP_PPT.vsto", File.ReadAllText(Recorded).Trim());
        }

        [Fact]
        public void AlreadyUninstalled_ShowsOneBox_WhenOnlyUpdatesOrOtherCaseMatch()
        {
            Entry("S-1-5-21-1", "KB1", "MLP_PPT", "VSTOInstaller.exe /KB1", "Update");
            Entry("S-1-5-21-1", "KB2", "MLP_PPT", "VSTOInstaller.exe /KB2", "Security Update");
            Entry("S-1-5-21-1", "lower", "mlp_ppt", "VSTOInstaller.exe /lower");

            // Exactly one box, with an empty caption.
            Assert.Equal(new[] { "" }, Run(DialogResult.OK));
            Assert.False(File.Exists(Recorded));
        }

        [Fact]
        public void PowerPoint_IsKilledBeforeTheUninstallOnOk_AndLeftRunningWithoutItOnCancel()
        {
            Entry("S-1-5-21-1", "MLP_PPT", "MLP_PPT", "VSTOInstaller.exe /Uninstall x");
            string powerpnt = Path.Combine(Dir, "POWERPNT");
            // A copy of sleep named POWERPNT gives the program a process by that name to find.
            File.Copy("/bin/sleep", powerpnt, true);

            // A process that ends while the box is open must not stop the program.
            Process ok = Process.Start(powerpnt, "60"), other = Process.Start("/bin/sleep", "60");
            Assert.Equal(new[] { "Warning" }, Run(DialogResult.OK, () => { other.Kill(); other.WaitForExit(); }));
            Assert.True(ok.WaitForExit(5000));
            Assert.True(File.Exists(Recorded));

            File.Delete(Recorded);
            Process cancel = Process.Start(powerpnt, "60");
            try
            {
                Assert.Equal(new[] { "Warning" }, Run(DialogResult.Cancel));
                Assert.False(cancel.HasExited);
                Assert.False(File.Exists(Recorded));
            }
            finally
            {
                // The finally block kills the process even when an assertion fails, so it does not
                // outlive the test.
                cancel.Kill();
            }
        }
    }
}
