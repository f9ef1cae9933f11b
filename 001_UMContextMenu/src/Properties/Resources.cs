using System.Drawing;

namespace UMContextMenu.Properties
{
    /// <summary>
    /// The menu entries' icons, embedded in the assembly under their file names.
    /// </summary>
    internal static class Resources
    {
        internal static Icon UMInput => new Icon(typeof(Resources).Assembly.GetManifestResourceStream("UMInput"));

        internal static Icon UMSimul => new Icon(typeof(Resources).Assembly.GetManifestResourceStream("UMSimul"));
    }
}
