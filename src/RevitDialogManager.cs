using System.Windows.Forms;

namespace MELRONO
{
    /// <summary>
    /// File dialogs of the add-in.
    /// </summary>
    public static class RevitDialogManager
    {
        /// <summary>
        /// Asks where to save the Garsato project. Returns the chosen path, or null when the
        /// dialog is dismissed.
        /// </summary>
        public static string SaveDialog()
        {
            using (SaveFileDialog dialog = new SaveFileDialog())
            {
                dialog.Title = "Export to Garsato";
                dialog.Filter = "Garsato project (*.sp)|*.sp";
                dialog.DefaultExt = "sp";
                dialog.AddExtension = true;
                dialog.OverwritePrompt = true;
                dialog.RestoreDirectory = true;

                if (dialog.ShowDialog() == DialogResult.OK)
                {
                    return dialog.FileName;
                }
                return null;
            }
        }
    }
}
