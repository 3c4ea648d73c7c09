// Stand-in for the host program's cost item register: a grid of the job's cost items under its ribbon's buttons.
using System;
using System.Windows.Forms;
using DevExpress.XtraGrid.Columns;
using TalvoNix.JobServices;
using TalvoNix.SecurityServices;
using TalvoNix.UserInterface;

namespace TalvoNix.CostItemServices.GUI
{
    public class CostItemRegisterDialog : HDBaseForm
    {
        readonly Job mJob;

        public CostItemRegisterDialog(Job job)
            : base(typeof(CostItemFactoryActionConsumer))
        {
            mJob = job;
            Text = "Cost Item Register";
            Width = 900;
            Height = 600;

            GridControlEx grid = new GridControlEx { Name = "gridCostItems", Dock = DockStyle.Fill, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill };
            grid.Columns.AddRange(
                new GridColumn("WbsCode", "WBS Code"),
                new GridColumn("Description", "Description"),
                new GridColumn("TakeOffQuantity", "Take-off Quantity"),
                new GridColumn("UnitOfMeasure", "Units"));
            grid.DataSource = job.CostItems;
            GridView = new GridViewEx(grid);
            GridView.SelectionChanged += (sender, e) => ActionManager.UpdateActionAvailability();

            FlowLayoutPanel ribbon = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true };
            foreach (RibbonPageInfo page in RibbonUtil.GetPages(typeof(CostItemRegisterDialog)))
            {
                foreach (RibbonGroupInfo group in page.Groups)
                {
                    FlowLayoutPanel buttons = new FlowLayoutPanel { Top = 16, AutoSize = true, WrapContents = false };
                    foreach (RibbonButtonInfo button in group.Buttons)
                        buttons.Controls.Add(ActionManager.CreateButton(button));
                    GroupBox box = new GroupBox { Name = group.Name, Text = group.Caption, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
                    box.Controls.Add(buttons);
                    ribbon.Controls.Add(box);
                }
            }
            Controls.Add(grid);
            Controls.Add(ribbon);
        }

        public GridViewEx GridView { get; }

        // True when the register is opened to pick cost items; false when opened as a register.
        public bool IsSelectionModeActive => false;

        public event EventHandler AboutToDispose;

        public override ActionEventArgs CreateActionEventArgs()
        {
            return new BusinessObjectActionEventArgs(this, mJob, GridView.GridControlEx.GetSelectedRows(), GridView.GridControlEx);
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            ActionManager.UpdateActionAvailability();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                AboutToDispose?.Invoke(this, EventArgs.Empty);
            base.Dispose(disposing);
        }
    }
}
