/*
 * Provides the program's build name as fixed text and loads the status images from PNG files
 * embedded in the assembly.
 */
using System.Drawing;

namespace VelvoBex.Properties
{
    /// <summary>
    /// Ressourcen des Programms: der Name des Builds und die Bilder für den Status der Aufträge.
    /// </summary>
    internal static class Resources
    {
        internal static string BuildName
        {
            get { return "RALVONO Analyse Suite"; }
        }

        internal static Bitmap jean_victor_balin_check_300px { get { return getBitmap("jean_victor_balin_check_300px"); } }
        internal static Bitmap playbutton_300px { get { return getBitmap("playbutton_300px"); } }
        internal static Bitmap Steren_Futurist_circle_300px { get { return getBitmap("Steren_Futurist_circle_300px"); } }
        internal static Bitmap checkErro_300px { get { return getBitmap("checkErro_300px"); } }

        private static Bitmap getBitmap(string name)
        {
            // Each access reads the embedded stream again and returns a new Bitmap for
            // VelvoBex.Resources.<name>.png. When no such resource exists the stream is null and
            // the Bitmap constructor throws.
            return new Bitmap(typeof(Resources).Assembly.GetManifestResourceStream("VelvoBex.Resources." + name + ".png"));
        }
    }
}
