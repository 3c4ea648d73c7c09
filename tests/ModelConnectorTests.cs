using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Example;
using ModelViewer;
using TalvoNix.CostItemServices;
using TalvoNix.CostItemServices.GUI;
using TalvoNix.JobServices;
using TalvoNix.Model.Client.Plugin;
using TalvoNix.Model.Client.Plugin.GUI;
using TalvoNix.PluginServices;
using TalvoNix.SecurityServices;
using TalvoNix.UserInterface;
using Xunit;

// Each test works in a cost item register of the sample job, as the host opens it after loading the plug-in once;
// the model is the model viewer stand-in on localhost:8084 with its sample model.
public class ModelConnectorTests : IDisposable
{
    static readonly StringWriter Output = new StringWriter();
    /// <summary>
    /// Captures Console.Error, where LogManager.Log writes each entry as "Level: message", for
    /// example "Error: Cannot connect to the model.".
    /// </summary>
    static readonly StringWriter Log = new StringWriter();
    /// <summary>
    /// Must follow Output and Log: static initializers run in textual order, and LoadPlugin
    /// redirects the console to those writers, which would still be null if this came first.
    /// </summary>
    static readonly IPlugin Plugin = LoadPlugin();

    readonly Job mJob = Program.ReadJob("job.txt");
    readonly CostItemRegisterDialog mRegister;
    /// <summary>
    /// A Windows Forms timer ticks on the UI thread through whatever message loop is running,
    /// including a modal dialog's, so its handler can act while the click that opened the dialog is
    /// still blocked.
    /// </summary>
    readonly Timer mModalWatch = new Timer { Interval = 50 };
    /// <summary>
    /// Modal forms already handed to mOnModal, so a dialog that is still closing is not handled
    /// twice; tests also read it to see which dialogs opened.
    /// </summary>
    readonly List<Form> mModals = new List<Form>();
    ModelServer mModel;

    // What to do with each modal form that opens: by default, close it.
    Action<Form> mOnModal = form => form.Close();

    static IPlugin LoadPlugin()
    {
        // The console is redirected before Load so that anything printed while the plug-in loads
        // is captured too.
        Console.SetOut(Output);
        Console.SetError(Log);
        IPlugin plugin = new ModelClientPluginLoader();
        plugin.Load();
        return plugin;
    }

    public ModelConnectorTests()
    {
        Output.GetStringBuilder().Clear();
        Log.GetStringBuilder().Clear();
        mRegister = new CostItemRegisterDialog(mJob);
        // Showing the form runs OnLoad, which wires focus events and sets the buttons' enabled
        // state. Focusing the grid and pumping messages lets that settle before the test acts.
        mRegister.Show();
        Grid.Focus();
        Application.DoEvents();
        mModalWatch.Tick += (sender, e) =>
        {
            // Takes only one unhandled modal per tick; a second one is picked up on a later tick.
            Form modal = Application.OpenForms.Cast<Form>().FirstOrDefault(form => form.Modal && !mModals.Contains(form));
            if (modal == null)
                return;
            mModals.Add(modal);
            mOnModal(modal);
        };
        mModalWatch.Start();
    }

    public void Dispose()
    {
        // Both toggles are switched off before the register goes away, so the next test's register
        // starts with them unchecked, as the toggle tests expect their first click to check.
        mModel?.Stop();
        foreach (CheckBox toggle in new[] { Button<CheckBox>("btnToggleSelectInModel"), Button<CheckBox>("btnToggleSelectInModelFrameSelected") })
        {
            if (toggle.Checked)
                Click(toggle);
        }
        mModalWatch.Dispose();
        mRegister.Dispose();
    }

    GridControlEx Grid => mRegister.GridView.GridControlEx;

    /// <summary>
    /// Searches the register's whole control tree; Single throws when the name is missing or
    /// appears twice.
    /// </summary>
    T Button<T>(string name) where T : Control => (T)mRegister.Controls.Find(name, true).Single();

    static void Click(Control button)
    {
        // Invokes the protected OnClick by reflection, which works for a CheckBox that has no
        // PerformClick and skips the enabled and visible checks that Button.PerformClick makes.
        // The pumped messages let the results of the click run before the test continues.
        typeof(Control).GetMethod("OnClick", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(button, new object[] { EventArgs.Empty });
        Application.DoEvents();
    }

    void StartModel()
    {
        mModel = new ModelServer("model.txt");
        mModel.Start();
    }

    /// <summary>
    /// Clearing and setting each row's Selected can raise several SelectionChanged events, so the
    /// model may get several requests. Tests read only the last resulting line. With no codes
    /// given, the selection is simply cleared.
    /// </summary>
    void SelectRows(params string[] wbsCodes)
    {
        Grid.ClearSelection();
        foreach (DataGridViewRow row in Grid.Rows)
            row.Selected = wbsCodes.Contains(((CostItem)row.DataBoundItem).WbsCode);
        Application.DoEvents();
    }

    CostItem Item(string wbsCode) => CostItemFactory.GetFactory().GetCostItem(mJob, wbsCode);

    /// <summary>
    /// Last line of captured output starting with the prefix; it throws when no line matches. Trim
    /// drops the '\r' that WriteLine leaves before the '\n'.
    /// </summary>
    static string LastLine(string prefix) => Output.ToString().Split('\n').Last(line => line.StartsWith(prefix)).Trim();

    // The rows of the sync form: check box, CBS, description, model quantity, estimate quantity, units.
    static List<DataGridViewRow> SyncRows(Form form) => form.Controls.OfType<DataGridView>().Single().Rows.Cast<DataGridViewRow>().ToList();

    /// <summary>
    /// Cell 1 is the CBS column of the sync form; Single throws when the CBS has no row or two.
    /// </summary>
    static DataGridViewRow SyncRow(Form form, string cbs) => SyncRows(form).Single(row => (string)row.Cells[1].Value == cbs);

    /// <summary>
    /// Skipping the check box cell leaves the five texts: CBS, description, model quantity,
    /// estimate quantity and units.
    /// </summary>
    static string[] Texts(DataGridViewRow row) => row.Cells.Cast<DataGridViewCell>().Skip(1).Select(cell => (string)cell.Value).ToArray();

    // Syncs with the model, checking the row of that CBS in the sync form and pressing OK; returns that row's texts.
    string[] SyncChecking(string cbs)
    {
        string[] texts = null;
        // The handler runs inside the dialog's modal loop, during the Click below, so texts is
        // already set when Click returns. Setting the cell value directly stands in for the user
        // ticking the box.
        mOnModal = form =>
        {
            DataGridViewRow row = SyncRow(form, cbs);
            texts = Texts(row);
            row.Cells[0].Value = true;
            Press(form, DialogResult.OK);
        };
        Click(Button<Button>("btnSyncModelQuantities"));
        return texts;
    }

    /// <summary>
    /// The form's AcceptButton and CancelButton carry DialogResult OK and Cancel, so clicking one
    /// closes the modal form with that result.
    /// </summary>
    static void Press(Form form, DialogResult result) => ((Button)(result == DialogResult.OK ? form.AcceptButton : form.CancelButton)).PerformClick();

    [Fact]
    public void Load_AddsTheModelConnectorGroupWithItsFourButtonsBoundToTheActions()
    {
        GroupBox group = (GroupBox)mRegister.Controls.Find("grpModelConnector", true).Single();
        Assert.Equal(PluginUIContent.ActionCaptionModelConnector, group.Text);
        string[] buttons = group.Controls[0].Controls.Cast<Control>().Select(button => button.Name).ToArray();
        Assert.Equal(new[] { "btnToggleSelectInModel", "btnToggleSelectInModelFrameSelected", "btnSyncModelQuantities", "btnPopulateModelCBS" }, buttons);

        Type consumer = typeof(CostItemFactoryActionConsumer);
        TalvoNix.SecurityServices.Action tools = ActionRepository.Instance.GetAction(consumer, "Tools");
        foreach (string button in buttons)
            Assert.Same(tools, ActionRepository.Instance.GetAction(consumer, button.Substring(3)).Parent.Parent);
    }

    [Fact]
    public void ToggleSelectInModel_CheckStatusFollowsTheFlag()
    {
        CheckBox toggle = Button<CheckBox>("btnToggleSelectInModel");
        Click(toggle);
        Assert.True(toggle.Checked);
        Click(toggle);
        Assert.False(toggle.Checked);
    }

    [Fact]
    public void ToggleFrameSelected_CheckStatusFollowsTheFlagAndSelectTagCarriesIt()
    {
        StartModel();
        CheckBox toggle = Button<CheckBox>("btnToggleSelectInModelFrameSelected");
        Click(Button<CheckBox>("btnToggleSelectInModel"));
        Click(toggle);
        Assert.True(toggle.Checked);
        SelectRows("10.10");
        Assert.Equal("Selected: E1, E2 (FrameSelected=true)", LastLine("Selected:"));

        Click(toggle);
        Assert.False(toggle.Checked);
        SelectRows("20.10");
        Assert.Equal("Selected: F1, F2 (FrameSelected=false)", LastLine("Selected:"));
    }

    [Fact]
    public void SelectInModel_SelectsTheObjectsOfEachSelectedItemAndItsChildren()
    {
        StartModel();
        Click(Button<CheckBox>("btnToggleSelectInModel"));
        SelectRows("10", "20.10");
        // Item 10 brings in its own object and its children's objects. The second selection below
        // replaces this one instead of adding to it.
        Assert.Equal("Selected: E1, E2, B1, F1, F2 (FrameSelected=false)", LastLine("Selected:"));
        SelectRows("10.10", "20");
        Assert.Equal("Selected: E1, E2, F1, F2, S1 (FrameSelected=false)", LastLine("Selected:"));
    }

    [Fact]
    public void SelectInModel_SendsNothingWhileOff()
    {
        StartModel();
        SelectRows("10.10");
        Assert.DoesNotContain("Received", Output.ToString());
    }

    [Fact]
    public void SelectInModel_WithNoModelLogsTheErrorAndTheRegisterGoesOn()
    {
        Click(Button<CheckBox>("btnToggleSelectInModel"));
        SelectRows("10.10");
        // Nothing listens on localhost:8084 without StartModel, so the connection failure is
        // logged at the Error level while the register stays open.
        Assert.Contains("Error: " + PluginUIContent.ErrorCannotConnectToModel, Log.ToString());
        Assert.True(mRegister.Visible);
    }

    [Fact]
    public void SyncModelQuantities_SetsTheCheckedItemsToTheModelQuantity()
    {
        StartModel();
        // The row compares the model's 530 with the estimate's 500. OK applies the model's value
        // only to the checked item, so 10.20 keeps its 300.
        Assert.Equal(new[] { "10.10", "Excavation", "530", "500", "CY" }, SyncChecking("10.10"));
        Assert.Equal(530, Item("10.10").TakeOffQuantity);
        // Cell 2 is the Take-off Quantity column; the grid shows 530.0 because TakeOffQuantity
        // raises PropertyChanged and the bound BindingList passes the change on to the grid.
        Assert.Equal(530.0, Grid.Rows[1].Cells[2].Value);
        Assert.Equal(300, Item("10.20").TakeOffQuantity);
    }

    [Fact]
    public void SyncModelQuantities_CancelAndItemsMissingFromTheEstimateChangeNothing()
    {
        StartModel();
        double[] before = mJob.CostItems.Select(ci => ci.TakeOffQuantity).ToArray();
        // The first sync ticks every row but cancels, so nothing may change.
        mOnModal = form =>
        {
            foreach (DataGridViewRow row in SyncRows(form))
                row.Cells[0].Value = true;
            Press(form, DialogResult.Cancel);
        };
        Click(Button<Button>("btnSyncModelQuantities"));

        // 40.10 exists only in the model: its description and estimate quantity are empty, and
        // even checked with OK it changes no cost item and only logs that it could not be loaded.
        Assert.Equal(new[] { "40.10", "", "9600", "", "SF" }, SyncChecking("40.10"));
        Assert.Equal(before, mJob.CostItems.Select(ci => ci.TakeOffQuantity).ToArray());
        Assert.Contains("Unable to load CostItem: 40.10", Log.ToString());
    }

    [Fact]
    public void SyncModelQuantities_WithNoModelLogsTheErrorAndOpensNoForm()
    {
        Click(Button<Button>("btnSyncModelQuantities"));
        Assert.Contains(PluginUIContent.ErrorCannotConnectToModel, Log.ToString());
        // Empty because the failure is logged instead of a form opening.
        Assert.Empty(mModals);
    }

    [Fact]
    public void PopulateModelCbs_SendsTheSelectionWithItsAncestorsAndDescendantsToTheModel()
    {
        StartModel();
        // A non-ASCII description must reach the model unchanged inside the DTO.
        Item("20.20").Description = "Dalles béton";
        SelectRows("20.20");
        Click(Button<Button>("btnPopulateModelCBS"));

        Assert.Equal(new[] { UIContent.SuccessExclamation }, mModals.Select(form => form.Text));
        Assert.Equal("DTOs: Estimate, 20, 20.20, 20.20.10, 20.20.20", LastLine("DTOs:"));
        Assert.Contains("DtoName=20.20; DtoDescription=Dalles béton;", Output.ToString());
        Assert.Equal("CBS 20.20.20 given to: S2", LastLine("CBS 20.20.20"));

        string[] synced = null;
        mOnModal = form =>
        {
            synced = Texts(SyncRow(form, "20.20.20"));
            Press(form, DialogResult.Cancel);
        };
        Click(Button<Button>("btnSyncModelQuantities"));
        // Once the model object carries CBS 20.20.20, the sync form offers that row with the
        // model's 11800 against the estimate's 11000.
        Assert.Equal(new[] { "20.20.20", "Elevated Slab", "11800", "11000", "SF" }, synced);
    }

    [Fact]
    public void PopulateModelCbs_IsDisabledWithoutSelectionAndShowsTheErrorWithNoModel()
    {
        Button populate = Button<Button>("btnPopulateModelCBS");
        SelectRows();
        // The button's enabled state is updated on each selection change, so it is off with no row
        // selected and on once one row is selected.
        Assert.False(populate.Enabled);

        SelectRows("30.10");
        Assert.True(populate.Enabled);
        Click(populate);
        // Without a model, the click shows a single Error dialog and logs the connection failure.
        Assert.Equal(new[] { UIContent.Error }, mModals.Select(form => form.Text));
        Assert.Contains(PluginUIContent.ErrorCannotConnectToModel, Log.ToString());
    }
}
