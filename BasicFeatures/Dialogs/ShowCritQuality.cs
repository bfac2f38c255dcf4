/*
 * Shows a modal information box with the given title and task count; it computes nothing itself.
 */
using System.Windows.Forms;

namespace BasicFeatures.Dialogs
{
    /// <summary>
    /// Zeigt die Güte-Schätzung einer Aufgabenzusammenstellung.
    /// </summary>
    public static class ShowCritQuality
    {
        public static void Show(string title, int taskCount)
        {
            MessageBox.Show("Aufgabenzusammenstellung: " + title + "\nAnzahl der Aufgaben: " + taskCount,
                "Güte-Schätzung", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
    }
}
