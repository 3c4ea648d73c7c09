// Stand-in for the host program's user interface: forms, their action buttons, the ribbon layout and the grid.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using DevExpress.Data;
using DevExpress.Utils;
using DevExpress.XtraBars;
using DevExpress.XtraEditors;
using TalvoNix.CostItemServices.GUI;
using TalvoNix.SecurityServices;
using TalvoNix.SecurityServices.ActionSettingChecker;
using Action = TalvoNix.SecurityServices.Action;

namespace TalvoNix.UserInterface
{
    public static class UIContent
    {
        public const string Error = "Error";
        public const string SuccessExclamation = "Success!";
    }

    public class HDBaseForm : XtraForm
    {
        public HDBaseForm(Type actionConsumer)
        {
            ActionManager = new ActionManager(this, actionConsumer);
        }

        // Raised with the form as sender when any of the host's forms gets focus.
        public static event EventHandler AnyGotFocus;

        public ActionManager ActionManager { get; }

        public virtual ActionEventArgs CreateActionEventArgs() => new ActionEventArgs(this);

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            WatchFocus(this);
        }

        // The form gets focus when it or any of its controls does.
        void WatchFocus(Control control)
        {
            control.GotFocus += (sender, e) => AnyGotFocus?.Invoke(this, e);
            foreach (Control child in control.Controls)
                WatchFocus(child);
        }
    }

    // Runs a form's actions from its buttons and keeps the buttons' state.
    public class ActionManager
    {
        readonly HDBaseForm mForm;
        readonly Type mActionConsumer;
        readonly Dictionary<string, ButtonBase> mButtons = new Dictionary<string, ButtonBase>();

        public ActionManager(HDBaseForm form, Type actionConsumer)
        {
            mForm = form;
            mActionConsumer = actionConsumer;
        }

        internal ButtonBase CreateButton(RibbonButtonInfo info)
        {
            ButtonBase button = info.ControlType == ControlType.CheckButton
                ? new CheckBox { Appearance = Appearance.Button, AutoCheck = false }
                : (ButtonBase)new Button();
            button.Name = info.Name;
            button.Text = info.Caption;
            button.AutoSize = true;
            button.MinimumSize = new Size(0, info.IconSize == IconSize.Large ? 48 : 24);
            button.Click += (sender, e) => GetAction(info.ActionId).Execute(mForm.CreateActionEventArgs());
            mButtons[info.ActionId] = button;
            return button;
        }

        public void SetCheckStatus(string actionId, bool isChecked)
        {
            if (mButtons[actionId] is CheckBox checkButton)
                checkButton.Checked = isChecked;
        }

        // Asks each button's action whether it is enabled now.
        public void UpdateActionAvailability()
        {
            foreach (KeyValuePair<string, ButtonBase> button in mButtons)
            {
                ActionSettingEventArgs e = new ActionSettingEventArgs(GetAction(button.Key), mForm.CreateActionEventArgs());
                e.Action.CheckIsEnabled(e);
                button.Value.Enabled = e.Setting;
            }
        }

        Action GetAction(string actionId) => ActionRepository.Instance.GetAction(mActionConsumer, actionId);
    }

    public class RibbonPageInfo
    {
        public RibbonPageInfo(Type formType, string name)
        {
            FormType = formType;
            Name = name;
        }

        public Type FormType { get; }
        public string Name { get; }
        public List<RibbonGroupInfo> Groups { get; } = new List<RibbonGroupInfo>();
    }

    public class RibbonGroupInfo
    {
        public RibbonGroupInfo(string name, string caption)
        {
            Name = name;
            Caption = caption;
        }

        public string Name { get; }
        public string Caption { get; }
        public List<RibbonButtonInfo> Buttons { get; } = new List<RibbonButtonInfo>();
    }

    public class RibbonButtonInfo
    {
        public RibbonButtonInfo(string name, string actionId, string caption, IconSize iconSize, ControlType controlType)
        {
            Name = name;
            ActionId = actionId;
            Caption = caption;
            IconSize = iconSize;
            ControlType = controlType;
        }

        public string Name { get; }
        public string ActionId { get; }
        public string Caption { get; }
        public IconSize IconSize { get; }
        public ControlType ControlType { get; }
    }

    // The ribbon layout of each form type: its pages, their groups and the groups' buttons.
    public static class RibbonUtil
    {
        static readonly List<RibbonPageInfo> mPages = new List<RibbonPageInfo>
        {
            new RibbonPageInfo(typeof(CostItemRegisterDialog), "rpAction2")
        };

        public static IEnumerable<RibbonPageInfo> GetPages(Type formType) => mPages.Where(page => page.FormType == formType);

        public static RibbonPageInfo FindPage(Type formType, string name) => GetPages(formType).FirstOrDefault(page => page.Name == name);

        public static RibbonGroupInfo FindGroup(Type formType, string name)
        {
            return GetPages(formType).SelectMany(page => page.Groups).FirstOrDefault(group => group.Name == name);
        }

        public static RibbonGroupInfo AddGroup(RibbonPageInfo page, string name, string caption)
        {
            RibbonGroupInfo group = new RibbonGroupInfo(name, caption);
            page.Groups.Add(group);
            return group;
        }

        public static void AddButton(RibbonGroupInfo group, string name, string actionId, string caption, IconSize iconSize,
            Image image, ControlType controlType, bool showCaption, bool beginGroup)
        {
            group.Buttons.Add(new RibbonButtonInfo(name, actionId, caption, iconSize, controlType));
        }
    }

    public class GridViewEx
    {
        public GridViewEx(GridControlEx gridControl)
        {
            GridControlEx = gridControl;
            gridControl.SelectionChanged += (sender, e) => SelectionChanged?.Invoke(this, new SelectionChangedEventArgs());
        }

        public GridControlEx GridControlEx { get; }

        public event SelectionChangedEventHandler SelectionChanged;
    }

    public class GridControlEx : DataGridView
    {
        public GridControlEx()
        {
            SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            ReadOnly = true;
            AllowUserToAddRows = false;
            AutoGenerateColumns = false;
        }

        // The objects of the selected rows, in the grid's order.
        public IEditableObject[] GetSelectedRows()
        {
            return SelectedRows.Cast<DataGridViewRow>().OrderBy(row => row.Index)
                .Select(row => (IEditableObject)row.DataBoundItem).ToArray();
        }
    }
}
