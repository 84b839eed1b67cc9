/*
 * Lists the PDF files of the reports folder by name, newest write time first. Show opens the
 * selected report in the viewer window, and Delete removes it after confirmation. Each action
 * rebuilds the full path from the selected name.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using TubeBase;
using TubeSystem;

namespace TubeForms
{
    /// <summary>
    /// The reports kept (the reports folder's PDF files, the newest first): shown or deleted.
    /// </summary>
    public class nqReportManagementWindow : Form
    {
        private readonly ListBox listBox = new ListBox { Dock = DockStyle.Fill };

        public nqReportManagementWindow()
        {
            Text = "Reports";
            ClientSize = new Size(420, 400);
            StartPosition = FormStartPosition.CenterScreen;
            Controls.Add(listBox);
            FlowLayoutPanel buttons = FormHelper.AddButtonRow(this);
            FormHelper.AddButton(buttons, "Show", ShowReport);
            FormHelper.AddButton(buttons, "Delete", DeleteReport);
            FormHelper.AddButton(buttons, "Close", Close);
            RefreshList();
        }

        private string SelectedPath
        {
            // The list holds only file names, so the full path is built anew against the reports
            // folder; it is null when nothing is selected.
            get { return listBox.SelectedItem == null ? null : Path.Combine(nqDirectory.pathReports, (string)listBox.SelectedItem); }
        }

        private void RefreshList()
        {
            listBox.Items.Clear();
            // A missing reports folder gives an empty list rather than an error.
            if (Directory.Exists(nqDirectory.pathReports))
                listBox.Items.AddRange(new DirectoryInfo(nqDirectory.pathReports).GetFiles("*.pdf").OrderByDescending(f => f.LastWriteTimeUtc).Select(f => f.Name).ToArray());
        }

        private void ShowReport()
        {
            // The viewer is disposed by the using block once its modal display returns.
            if (SelectedPath != null)
                using (var viewer = new nqPdfViewerControlWindow(SelectedPath))
                    nqWindowManager.Instance.ShowModal(viewer);
        }

        private void DeleteReport()
        {
            if (SelectedPath != null && nqMessageBox.Show("Delete " + listBox.SelectedItem + "?", nqMessageBox.nqMessageBoxButtons.YesNo) == DialogResult.Yes)
            {
                // Refreshing afterwards removes the deleted name from the list and clears the
                // selection.
                File.Delete(SelectedPath);
                RefreshList();
            }
        }
    }
}
