using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace Example
{
    /// <summary>
    /// Does Explorer's part for the extension: hands it the paths given on the command line and
    /// shows its menu until an entry has been chosen and its handler has finished.
    /// </summary>
    class Program
    {
        static void Main(string[] args)
        {
            var menu = new UMContextMenu.UMContextMenu().QueryContextMenu(args);
            if (menu is null)
            {
                Console.WriteLine("No menu for this selection.");
                return;
            }

            foreach (var item in menu.Items.OfType<ToolStripMenuItem>())
            {
                item.Click += (sender, e) => Application.Exit();
            }

            menu.Show(new Point(100, 100));
            Application.Run();
        }
    }
}
