/*
 * Shows a check list with one row per item: a check box column followed by five read-only text
 * columns, filled from the string arrays passed to Prep. A caller fills it with Prep and then asks
 * IsCostItemChecked, for each CBS code, whether the user ticked that row. The OK and Cancel
 * buttons close the form with their DialogResult through AcceptButton and CancelButton.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace TalvoNix.Model.Client.Plugin.GUI
{
    // Lists the model's quantities beside the estimate's, a row per CBS item, each with a check box.
    public class SyncModelQuantitiesForm : Form
    {
        const int CheckColumn = 0;
        const int CbsColumn = 1;

        DataGridView mGrid = new DataGridView
        {
            Dock = DockStyle.Fill,
            AllowUserToAddRows = false,
            RowHeadersVisible = false,
            AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.AllCells
        };

        public SyncModelQuantitiesForm()
        {
            Text = PluginUIContent.ActionCaptionSyncModelQuantities;
            Width = 700;
            Height = 400;

            mGrid.Columns.Add(new DataGridViewCheckBoxColumn());
            foreach (string header in new[] { "CBS", "Description", "Model Quantity", "Estimate Quantity", "Units" })
                mGrid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = header, ReadOnly = true });
            // Commits a check box edit as soon as it is made. Without this, the new value stays
            // pending until the cell loses focus, and IsCostItemChecked would read the old one.
            mGrid.CurrentCellDirtyStateChanged += (sender, e) => mGrid.CommitEdit(DataGridViewDataErrorContexts.Commit);

            Button ok = new Button { Text = "OK", DialogResult = DialogResult.OK };
            Button cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel };
            FlowLayoutPanel buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, AutoSize = true };
            buttons.Controls.Add(cancel);
            buttons.Controls.Add(ok);
            AcceptButton = ok;
            CancelButton = cancel;

            Controls.Add(mGrid);
            Controls.Add(buttons);
        }

        // Each item is { CBS, Description, Model Quantity, Estimate Quantity, Units }.
        public void Prep(List<string[]> items)
        {
            // A leading false gives each row an unchecked box, so { "10.10", "Excavation", "530",
            // "500", "CY" } becomes a six-cell row with the CBS in CbsColumn.
            foreach (string[] item in items)
                mGrid.Rows.Add(new object[] { false }.Concat(item).ToArray());
        }

        public bool IsCostItemChecked(string cbs)
        {
            // True when any row with that CBS is checked; a CBS with no row gives false.
            return mGrid.Rows.Cast<DataGridViewRow>()
                .Any(row => (string)row.Cells[CbsColumn].Value == cbs && (bool)row.Cells[CheckColumn].Value);
        }
    }
}
