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
    /// The jobs of the simulation menu: the main window loads the one picked, or saves the
    /// settings as a job (JobUpdate).
    /// </summary>
    public class nqJobsWindow : Form
    {
        protected readonly ListBox listBox = new ListBox { Dock = DockStyle.Fill };
        protected readonly FlowLayoutPanel buttons;

        public event Action<nqJobUpdateMode, string> JobUpdate;

        public nqJobsWindow()
        {
            Text = "Jobs";
            ClientSize = new Size(360, 400);
            StartPosition = FormStartPosition.CenterScreen;
            Controls.Add(listBox);
            buttons = FormHelper.AddButtonRow(this);
            FormHelper.AddButton(buttons, "Load", () => { if (SelectedJob != null) JobUpdate?.Invoke(nqJobUpdateMode.umJobLoad, SelectedJob); });
            FormHelper.AddButton(buttons, "Save", () => { JobUpdate?.Invoke(nqJobUpdateMode.umJobSave, null); RefreshList(); });
            RefreshList();
        }

        /// <summary>
        /// The folder listed: the simulation jobs, which the main window loads from there.
        /// </summary>
        protected virtual string JobsFolder
        {
            get { return nqDirectory.pathInputSim; }
        }

        /// <summary>
        /// The jobs: the folders of the folder that hold a job's user settings or a simulation's
        /// first camera stream.
        /// </summary>
        public static string[] JobNames(string aFolder)
        {
            if (!Directory.Exists(aFolder))
                return new string[0];
            return Directory.GetDirectories(aFolder).Where(dir => File.Exists(Path.Combine(dir, nqFile.DefinitionUserSettingsFileName))
                    || File.Exists(Path.Combine(dir, string.Format(nqFile.InputSimulationStreamFileNamePattern, 0))))
                .Select(Path.GetFileName).OrderBy(name => name, StringComparer.CurrentCultureIgnoreCase).ToArray();
        }

        protected string SelectedJob
        {
            get { return (string)listBox.SelectedItem; }
        }

        protected void RefreshList()
        {
            listBox.Items.Clear();
            listBox.Items.AddRange(JobNames(JobsFolder));
        }
    }
}
