/*
 * Adds two commands to the Windows Explorer context menu that open a UM model folder or its input
 * file in the UM Input or UM Simulation program. CanShowMenu checks the selection and stores the
 * single selected path in a field, and the click handlers that CreateMenu attaches later read that
 * field. Each click looks up the program locations in the 64-bit HKLM registry view through
 * GetRegistryValues, which fills two more path fields. It then starts the chosen program with the
 * quoted selected path as its argument, and shows a message box if the lookup fails or the start
 * throws.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.Win32;
using SharpShell.Attributes;
using SharpShell.SharpContextMenu;

namespace UMContextMenu
{
    [ComVisible(true)]
    [COMServerAssociation(AssociationType.Directory)]
    [COMServerAssociation(AssociationType.ClassOfExtension, @".dat")]
    [COMServerAssociation(AssociationType.ClassOfExtension, @".dat")]
    public class UMContextMenu : SharpContextMenu
    {
        private string ContextMenuTextUMInput = string.Empty;
        private string ContextMenuTextUMSimul = string.Empty;
        private string ErrorOpenRegKey = string.Empty;
        private string CaptionErrorRun = string.Empty;
        private string ErrorRunUMInput = string.Empty;
        private string ErrorRunUMSimul = string.Empty;
        /// <summary>
        /// Both program paths stay empty until GetRegistryValues runs, which happens again on every
        /// menu click.
        /// </summary>
        private string globalInputPath = string.Empty;
        private string globalSimulPath = string.Empty;
        /// <summary>
        /// Set by CanShowMenu and read by both click handlers, so the shell must call CanShowMenu
        /// before a menu item is clicked.
        /// </summary>
        private string globalSelectedItem = string.Empty;

        /// <summary>
        /// Runs from CreateMenu, so the error texts are filled before any click handler can show
        /// them.
        /// </summary>
        private void GenerateTitles()
        {
            ContextMenuTextUMInput = "Открыть в UM Input ";
            ContextMenuTextUMSimul = "Открыть в UM Simulation ";
            ErrorOpenRegKey = "Ключи реестра не найдены. Для устранения ошибки рекомендуется переустановить UM.";
            CaptionErrorRun = @"Ошибка";
            ErrorRunUMInput = @"Ошибка запуска UMInput.exe";
            ErrorRunUMSimul = @"Ошибка запуска UMSimul.exe";
        }

        protected override bool CanShowMenu()
        {
            // Shows nothing when zero items or more than one item are selected.
            if (!SelectedItemPaths.Count().Equals(1))
            {
                return false;
            }

            globalSelectedItem = SelectedItemPaths.First();
            // A folder qualifies only if it holds input.dat directly, e.g. C:\Models\Car qualifies
            // when C:\Models\Car\input.dat exists.
            if (System.IO.Directory.Exists(globalSelectedItem))
            {
                string checkingFile = globalSelectedItem + @"\input.dat";
                return System.IO.File.Exists(checkingFile);
            }
            else
            {
                string fileName = System.IO.Path.GetFileNameWithoutExtension(globalSelectedItem);
                // Compares only the name without its extension, case-sensitively, so input.dat
                // matches but Input.dat does not.
                return fileName.CompareTo(@"input") == 0;
            }
        }

        protected override ContextMenuStrip CreateMenu()
        {
            GenerateTitles();
            var ourMenu = new ContextMenuStrip();

            var ourMenuItemInput = new ToolStripMenuItem
            {
                Text = ContextMenuTextUMInput,
                Image = Properties.Resources.UMInput.ToBitmap()
            };

            var ourMenuItemSimul = new ToolStripMenuItem
            {
                Text = ContextMenuTextUMSimul,
                Image = Properties.Resources.UMSimul.ToBitmap()
            };

            ourMenuItemInput.Click += (sender, args) => OpenInInput();
            ourMenuItemSimul.Click += (sender, args) => OpenInSimul();

            // The separators set the two items apart from the rest of the shell menu.
            ourMenu.Items.Add(new ToolStripSeparator());
            ourMenu.Items.Add(ourMenuItemInput);
            ourMenu.Items.Add(ourMenuItemSimul);
            ourMenu.Items.Add(new ToolStripSeparator());

            return ourMenu;
        }

        /// <summary>
        /// Returns false when the subkey is missing or any exception occurs. It returns true
        /// whenever the subkey exists, even if the value is absent, and resultValue is then null.
        /// </summary>
        private bool GetRegistryValue(in string umFolder, in string registryKey, out string resultValue)
        {
            resultValue = string.Empty;
            try
            {
                var registryKeyFound = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64).OpenSubKey(umFolder);
                if (registryKeyFound is null)
                {
                    return false;
                }

                resultValue = (string)registryKeyFound.GetValue(registryKey);
                registryKeyFound.Close();
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// The three lookups run in a chain and stop at the first failure. The fields are set
        /// before the existence check, so they can hold paths even when the method returns false.
        /// </summary>
        private bool GetRegistryValues()
        {
            var asmPath = string.Empty;
            var inputPath = string.Empty;
            var simulPath = string.Empty;
            string regEntry = @"SOFTWARE\Universal Mechanism Software\UM\Version";
            string regAppPath = @"ApplicationPath";
            if (GetRegistryValue(regEntry, regAppPath, out asmPath))
            {
                string regInputName = @"UMInputAppName";
                if (GetRegistryValue(regEntry, regInputName, out inputPath))
                {
                    string regSimulName = @"UMSimulAppName";
                    if (GetRegistryValue(regEntry, regSimulName, out simulPath))
                    {
                        // Plain concatenation relies on ApplicationPath ending in a backslash,
                        // e.g. C:\UM\ + bin\ + UMInput.exe gives C:\UM\bin\UMInput.exe.
                        globalInputPath = asmPath + @"bin\" + inputPath;
                        globalSimulPath = asmPath + @"bin\" + simulPath;

                        return System.IO.File.Exists(globalInputPath) && System.IO.File.Exists(globalSimulPath);
                    }
                }
            }

            return false;
        }

        private void OpenInInput()
        {
            if (!GetRegistryValues())
            {
                System.Windows.Forms.MessageBox.Show(ErrorOpenRegKey, CaptionErrorRun, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            // The quotes keep a path that contains spaces as a single command-line argument.
            string runPath = @"""" + globalSelectedItem + @"""";
            try
            {
                Process.Start(globalInputPath, runPath);
            }
            catch (Exception ex)
            {
                // Shows the full exception text, including its stack trace, under the caption for
                // the failed program.
                System.Windows.Forms.MessageBox.Show(ex.ToString(), ErrorRunUMInput, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Works the same way as OpenInInput, but starts the simulation program and uses its error
        /// caption.
        /// </summary>
        private void OpenInSimul()
        {
            if (!GetRegistryValues())
            {
                System.Windows.Forms.MessageBox.Show(ErrorOpenRegKey, CaptionErrorRun, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            string runPath = @"""" + globalSelectedItem + @"""";
            try
            {
                Process.Start(globalSimulPath, runPath);
            }
            catch (Exception ex)
            {
                System.Windows.Forms.MessageBox.Show(ex.ToString(), ErrorRunUMSimul, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
}
