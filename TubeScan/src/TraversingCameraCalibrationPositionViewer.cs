using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Forms;
using TubeBase;

namespace TubeScan
{
    /// <summary>
    /// Wraps a grid bound to a list of calibration positions; one all-zero row stands for the
    /// traversing movement.
    /// </summary>
    public class TraversingCameraCalibrationPositionViewer
    {
        #region Private Fields (2) 

        private DataGridView dataGridView;
        private BindingList<nqTraversingCameraCalibrationPosition> bindingList = new BindingList<nqTraversingCameraCalibrationPosition>();

        #endregion Private Fields 

        #region Constructors (1) 

        /// <summary>
        /// Initializes a new instance of the TraversingCameraCalibrationPositionViewer class.
        /// </summary>
        /// <param name="dataGridView">The grid showing the positions.</param>
        public TraversingCameraCalibrationPositionViewer(DataGridView dataGridView)
        {
            this.dataGridView = dataGridView;
            this.dataGridView.AutoGenerateColumns = true;
            this.dataGridView.DataSource = this.bindingList;
        }

        #endregion Constructors 

        #region Public Properties (6) 

        /// <summary>
        /// Gets the binding list.
        /// </summary>
        /// <value>The binding list.</value>
        public BindingList<nqTraversingCameraCalibrationPosition> BindingList
        {
            get { return this.bindingList; }
        }

        /// <summary>
        /// Gets a value indicating whether row contains data of the traversing movement.
        /// </summary>
        /// <value><c>true</c> if row contains data of the traversing movement; otherwise, <c>false</c>.</value>
        public bool SelectedRowIsEmpty
        {
            get
            {
                var row = this.SelectedRow;
                if (row == null)
                {
                    // No selection reports false, not empty.
                    return false;
                }
                // Uses the grid row index as list index, which holds only while the grid shows the
                // list unsorted and unfiltered.
                var yOffsetElement = this.bindingList[row.Index];
                return yOffsetElement.IsEmpty;
            }
        }

        /// <summary>
        /// Gets the selected position.
        /// </summary>
        /// <value>The selected position.</value>
        public nqTraversingCameraCalibrationPosition SelectedPosition
        {
            get
            {
                var row = this.SelectedRow;
                if (row == null)
                {
                    return null;
                }
                return row.DataBoundItem as nqTraversingCameraCalibrationPosition;
            }
        }

        /// <summary>
        /// Gets the selected row.
        /// </summary>
        /// <value>The selected row.</value>
        public DataGridViewRow SelectedRow
        {
            get
            {
                if (this.dataGridView.SelectedRows.Count < 1)
                {
                    return null;
                }
                return this.dataGridView.SelectedRows[0];
            }
        }

        #endregion Public Properties 

        #region Private Properties (1) 

        /// <summary>
        /// Gets the last row.
        /// </summary>
        /// <value>The last row.</value>
        private DataGridViewRow LastRow
        {
            get
            {
                if (this.dataGridView.Rows.Count == 0)
                {
                    return null;
                }
                return this.dataGridView.Rows[this.dataGridView.RowCount - 1];
            }
        }

        #endregion Private Properties 
        #region Public Methods (11) 

        /// <summary>
        /// Adds the position indicated by the values of the x-offset and y-offset.
        /// </summary>
        /// <param name="xOffset">The position in x direction.</param>
        /// <param name="yOffset">The position in y direction.</param>
        public void AddOffsets(int xOffset, int yOffset)
        {
            var row = this.SelectedRow;
            if (row == null)
            {
                return;
            }
            var position = row.DataBoundItem as nqTraversingCameraCalibrationPosition;
            // The traversing-movement row must not receive offsets; it is filled through
            // UpdateRow.
            if (position.IsEmpty)
            {
                return;
            }
            position.XOffset += xOffset;
            position.YOffset += yOffset;
            this.dataGridView.Refresh();
        }

        /// <summary>
        /// Adds a position.
        /// </summary>
        public void AddRow()
        {
            // Only one empty row is allowed; if one exists it is selected instead of adding
            // another.
            var index = this.GetIndexOfEmptyRow();
            if (index > -1)
            {
                this.dataGridView.Rows[index].Selected = true;
                return;
            }
            var position = new nqTraversingCameraCalibrationPosition();
            this.bindingList.Add(position);
        }

        /// <summary>
        /// Deletes the empty row.
        /// </summary>
        public void DeleteEmptyRow()
        {
            var index = this.GetIndexOfEmptyRow();
            if (index >= 0)
            {
                // Removing a grid row also removes the bound item from the binding list.
                this.dataGridView.Rows.Remove(this.dataGridView.Rows[index]);
                this.SelectLastRow();
            }
        }

        /// <summary>
        /// Deletes the selected row.
        /// </summary>
        public void DeleteSelectedRow()
        {
            if (this.dataGridView.SelectedRows.Count > 0)
            {
                this.dataGridView.Rows.Remove(this.dataGridView.SelectedRows[0]);
                this.SelectLastRow();
            }
        }

        /// <summary>
        /// Exports this instance.
        /// </summary>
        /// <returns>Returns all rows except the row for the traversing movement.</returns>
        public List<nqTraversingCameraCalibrationPosition> Export()
        {
            var result = new List<nqTraversingCameraCalibrationPosition>();
            // Items are copied so edits in the grid do not change the exported list and vice
            // versa.
            this.bindingList.Where(x => !x.IsEmpty).ToList().ForEach(x => result.Add(x.Copy()));
            return result;
        }

        /// <summary>
        /// Imports the specified data.
        /// </summary>
        /// <param name="data">The data.</param>
        public void Import(List<nqTraversingCameraCalibrationPosition> data)
        {
            this.bindingList.Clear();
            foreach (var item in data)
            {
                // Copied for the same reason as in Export; the caller keeps its own objects.
                var clone = item.Copy();
                this.bindingList.Add(clone);
            }
            this.dataGridView.ClearSelection();
        }

        /// <summary>
        /// Selects the last row.
        /// </summary>
        public void SelectLastRow()
        {
            var row = this.LastRow;
            if (row == null)
            {
                return;
            }
            row.Selected = true;
        }

        /// <summary>
        /// Sorts this instance.
        /// </summary>
        public void Sort()
        {
            if (this.bindingList.Count < 2)
            {
                return;
            }
            var row = this.SelectedRow;
            nqTraversingCameraCalibrationPosition selected = null;
            if (row != null)
            {
                selected = row.DataBoundItem as nqTraversingCameraCalibrationPosition;
            }
            // The selected item is re-found by values, not reference, because Import replaces
            // every object with a copy.
            var sort = this.bindingList.ToList().OrderBy(x => x.XPosition);
            List<nqTraversingCameraCalibrationPosition> newList = new List<nqTraversingCameraCalibrationPosition>();
            newList.AddRange(sort);
            this.Import(newList);
            this.dataGridView.ClearSelection();
            // With no selection, selected is null and HasEqualValues is called with null.
            var index = newList.FindIndex(x => x.HasEqualValues(selected));
            if (index >= 0)
            {
                this.dataGridView.Rows[index].Selected = true;
            }
        }

        /// <summary>
        /// Updates the selected row.
        /// </summary>
        /// <param name="position">The new position of the previous traversing movement.</param>
        /// <param name="yOffset">The yOffset which has to be counted to the value of y.</param>
        public void UpdateRow(nqTraversingCameraCalibrationPosition position, int yOffset)
        {
            var row = this.SelectedRow;
            if (row == null)
            {
                return;
            }
            // An empty row takes the whole given position plus the y offset; a filled row only
            // accumulates both offsets.
            var oldPosition = row.DataBoundItem as nqTraversingCameraCalibrationPosition;
            if (oldPosition.IsEmpty)
            {
                oldPosition.CopyFromOther(position);
                oldPosition.YOffset += yOffset;
                this.dataGridView.Refresh();
                return;
            }
            oldPosition.YOffset += yOffset;
            oldPosition.XOffset += position.XOffset;
            this.dataGridView.Refresh();
        }
        #endregion Public Methods 

        #region Private Methods (1) 

        /// <summary>
        /// Gets the index of the empty row.
        /// </summary>
        /// <returns>the row index of the first empty row or -1 if there is no empty row</returns>
        private int GetIndexOfEmptyRow()
        {
            foreach (DataGridViewRow row in this.dataGridView.Rows)
            {
                bool isRowEmpty = true;
                foreach (DataGridViewCell cell in row.Cells)
                {
                    // Column 3 is ignored when deciding emptiness; every other cell must show "0".
                    // A null cell value throws here.
                    switch (cell.ColumnIndex)
                    {
                        case 3:
                            break;
                        default:
                            if (cell.Value.ToString() != "0")
                            {
                                isRowEmpty = false;
                            }
                            break;
                    }
                    if (!isRowEmpty)
                    {
                        break;
                    }
                }
                if (isRowEmpty)
                {
                    return this.dataGridView.Rows.IndexOf(row);
                }
            }
            return -1;
        } 
    #endregion Private Methods 
    }
}
