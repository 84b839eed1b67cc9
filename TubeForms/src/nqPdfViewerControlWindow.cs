/*
 * Offers Open, an optional Save to reports, and Close for a single report file. Open starts the
 * file with the system, and Save copies it into the reports folder.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using TubeBase;
using TubeSystem;

namespace TubeForms
{
    /// <summary>
    /// A report that was written: opened in the system's PDF viewer, or kept among the reports.
    /// </summary>
    public class nqPdfViewerControlWindow : Form
    {
        private readonly string path;

        public nqPdfViewerControlWindow(string aPath)
        {
            path = aPath;
            Text = Path.GetFileName(aPath);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(420, 90);
            var panel = new FlowLayoutPanel { Dock = DockStyle.Fill };
            panel.Controls.Add(new Label { Text = aPath, AutoSize = true, MaximumSize = new Size(400, 0) });
            FormHelper.AddButton(panel, "Open", Open);
            // Full paths are compared, so Save to reports is left out when the file already lies
            // in the reports folder.
            if (Path.GetDirectoryName(Path.GetFullPath(aPath)) != Path.GetFullPath(nqDirectory.pathReports))
                FormHelper.AddButton(panel, "Save to reports", SaveToReports);
            FormHelper.AddButton(panel, "Close", Close);
            Controls.Add(panel);
        }

        private void Open()
        {
            try
            {
                // A failure to start the viewer is shown as a message, not thrown to the caller.
                Process.Start(path);
            }
            catch (Exception ex)
            {
                nqMessageBox.Show(ex.Message);
            }
        }

        private void SaveToReports()
        {
            // The reports folder is created if it is missing, so the copy cannot fail for want of
            // it.
            Directory.CreateDirectory(nqDirectory.pathReports);
            // Overwrite is on, so a report with the same file name in the reports folder is
            // replaced.
            File.Copy(path, Path.Combine(nqDirectory.pathReports, Path.GetFileName(path)), true);
            nqMessageBox.Show("The report is kept among the reports.");
        }
    }
}
