using System.IO;
using System.Windows.Forms;
using TubeBase;
using TubeSystem;

namespace TubeForms
{
    /// <summary>
    /// The jobs: the one picked is loaded (the main window loads the job named as loaded), the
    /// settings are saved as a job under a name typed on the keyboard, or a job is deleted.
    /// </summary>
    public class nqJobManagementWindow : nqJobsWindow
    {
        public nqJobManagementWindow()
        {
            Text = "Job management";
            buttons.Controls.Clear();
            FormHelper.AddButton(buttons, "Load", LoadJob);
            FormHelper.AddButton(buttons, "Save", SaveJob);
            FormHelper.AddButton(buttons, "Delete", DeleteJob);
            FormHelper.AddButton(buttons, "Close", Close);
        }

        protected override string JobsFolder
        {
            get { return nqDirectory.pathJobs; }
        }

        private void LoadJob()
        {
            if (SelectedJob == null)
                return;
            GD.Production.CurrentlyLoadedJobName = SelectedJob;
            GD.SystemProvider.RaiseLoadNewJobEvent();
        }

        private void SaveJob()
        {
            string jobName = nqTextKeyboard.GetStringFromTextKeyboard(GD.Production.CurrentlyLoadedJobName, "Job");
            if (string.IsNullOrWhiteSpace(jobName))
                return;
            jobName = nqFile.MakeSafeFileName(jobName, '_');
            GD.SaveJob(jobName);
            GD.Production.CurrentlyLoadedJobName = jobName;
            GD.SystemProvider.RaiseJobSaved(jobName);
            RefreshList();
            listBox.SelectedItem = jobName;
        }

        private void DeleteJob()
        {
            if (SelectedJob != null && nqMessageBox.Show("Delete the job " + SelectedJob + "?", nqMessageBox.nqMessageBoxButtons.YesNo) == DialogResult.Yes)
            {
                Directory.Delete(Path.Combine(nqDirectory.pathJobs, SelectedJob), true);
                RefreshList();
            }
        }
    }
}
