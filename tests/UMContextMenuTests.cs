/*
 * Drives the extension through QueryContextMenu for a per-test temp root. The root holds a my
 * model folder with input.dat, and a bin folder with UMInput.exe and UMSimul.exe, which are shell
 * scripts that write their arguments, one per line, to <name>.args in the root. The constructor
 * stores the registry values that point at these programs. Click presses an entry while a timer
 * closes any box the entry opens and captures its caption. Recorded then waits for the script's
 * output. Dispose deletes the root; the registry values are rewritten by every constructor.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Drives UMContextMenu as Explorer does, with UM's registry values in a registry of the tests'
    /// own and UM's programs made here as scripts that record their arguments.
    /// </summary>
    public class UMContextMenuTests : IDisposable
    {
        private const string UMKey = @"SOFTWARE\Universal Mechanism Software\UM\Version";
        /// <summary>
        /// A new random root for each test instance, so scripts and their .args files never carry
        /// over between tests.
        /// </summary>
        private readonly string root = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        private readonly string model;

        static UMContextMenuTests()
        {
            // Runs once, before any test touches the registry. It points Mono's registry at a
            // fresh temp folder, so the HKLM writes below stay out of the machine's registry.
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Path.GetTempPath(), Path.GetRandomFileName()));
        }

        public UMContextMenuTests()
        {
            model = Path.Combine(root, "my model");
            Directory.CreateDirectory(model);
            File.WriteAllText(Path.Combine(model, "input.dat"), "");
            Directory.CreateDirectory(Path.Combine(root, "bin"));
            foreach (var name in new[] { "UMInput", "UMSimul" })
            {
                // Each argument lands on its own line. A path containing a space passed as one
                // argument therefore shows up as one line, which is how the quoting is checked.
                File.WriteAllText(Path.Combine(root, "bin", name + ".exe"), $"#!/bin/sh\nprintf '%s\\n' \"$@\" > '{root}/{name}.args'\n");
                Chmod("+x", Path.Combine(root, "bin", name + ".exe"));
            }

            using (var key = Registry64().CreateSubKey(UMKey))
            {
                // Ends in a slash; the scripts themselves sit in its bin folder.
                key.SetValue("ApplicationPath", root + "/");
                key.SetValue("UMInputAppName", "UMInput.exe");
                key.SetValue("UMSimulAppName", "UMSimul.exe");
            }
        }

        public void Dispose()
        {
            Directory.Delete(root, true);
        }

        private static RegistryKey Registry64() => RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);

        private static void Chmod(string mode, string path) => System.Diagnostics.Process.Start("chmod", $"{mode} \"{path}\"").WaitForExit();

        private static ContextMenuStrip Menu(params string[] paths) => new UMContextMenu.UMContextMenu().QueryContextMenu(paths);

        /// <summary>Clicks the entry and closes the error box it shows, if any: the box's caption.</summary>
        private string Click(int entry)
        {
            string box = null;
            // A Forms timer ticks only while messages are pumped, which happens inside a modal
            // box's loop during PerformClick. Without a box it never fires and box stays null.
            // With several forms, the last caption is kept.
            var timer = new System.Windows.Forms.Timer { Interval = 100 };
            timer.Tick += (sender, e) =>
            {
                foreach (var form in Application.OpenForms.Cast<Form>().ToList())
                {
                    box = form.Text;
                    form.Close();
                }
            };
            timer.Start();
            Menu(model).Items.OfType<ToolStripMenuItem>().ElementAt(entry).PerformClick();
            timer.Stop();
            return box;
        }

        [Fact]
        public void MenuShowsOnlyForOneFolderWithInputDatOrOneFileNamedInput()
        {
            var menu = Menu(model);
            // Four items, of which only two are ToolStripMenuItem entries.
            Assert.Equal(4, menu.Items.Count);
            var entries = menu.Items.OfType<ToolStripMenuItem>().ToList();
            // The expected texts end in a space and are compared exactly.
            Assert.Equal(new[] { "Открыть в UM Input ", "Открыть в UM Simulation " }, entries.Select(item => item.Text));
            Assert.All(entries, item => Assert.NotNull(item.Image));

            File.WriteAllText(Path.Combine(root, "Input.dat"), "");
            File.WriteAllText(Path.Combine(root, "input.txt"), "");
            // A single file named input gets the menu. Input.dat, differing in case, gets none;
            // neither do two paths (even the same folder twice) or a folder without input.dat.
            Assert.NotNull(Menu(Path.Combine(root, "input.txt")));
            Assert.Null(Menu(Path.Combine(root, "Input.dat")));
            Assert.Null(Menu(model, model));
            Assert.Null(Menu(Path.Combine(root, "bin")));
        }

        [Theory]
        [InlineData(0, "UMInput")]
        [InlineData(1, "UMSimul")]
        public void EntryStartsItsProgramWithTheQuotedPath(int entry, string program)
        {
            // Null means no error box was shown.
            Assert.Null(Click(entry));
            // Starting is asynchronous, so the output is awaited for up to 10 s. The whole path
            // with its space must arrive as a single line.
            Assert.Equal(model + "\n", Recorded(program, 10000));
        }

        [Theory]
        [InlineData("registry key")]
        [InlineData("simulator")]
        public void ErrorBoxWhenRegistryKeyOrAProgramIsMissing(string missing)
        {
            if (missing == "registry key")
            {
                Registry64().DeleteSubKeyTree(UMKey);
            }
            else
            {
                File.Delete(Path.Combine(root, "bin", "UMSimul.exe"));
            }

            // Entry 0 fails even when only UMSimul is missing, and UMInput must not have been
            // started either.
            Assert.Equal("Ошибка", Click(0));
            Assert.Equal("", Recorded("UMInput", 1000));
        }

        [Fact]
        public void ErrorBoxWhenTheProgramFailsToStart()
        {
            // Without the execute bit the start fails. The caption then carries the program's file
            // name from the registry.
            Chmod("-x", Path.Combine(root, "bin", "UMSimul.exe"));
            Assert.Equal("Ошибка запуска UMSimul.exe", Click(1));
        }

        /// <summary>The arguments that the program recorded within the time given, one a line.</summary>
        private string Recorded(string program, int milliseconds)
        {
            var file = Path.Combine(root, program + ".args");
            // Waits for content and not only for the file, because the shell's redirection creates
            // the file before printf writes to it.
            for (var waited = 0; waited < milliseconds && !(File.Exists(file) && new FileInfo(file).Length > 0); waited += 100)
            {
                Thread.Sleep(100);
            }

            return File.Exists(file) ? File.ReadAllText(file) : "";
        }
    }
}
