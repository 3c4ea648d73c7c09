// Stand-in for the host program's action services: the actions that its forms' buttons run.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Forms;
using TalvoNix.CostItemServices;
using TalvoNix.JobServices;
using TalvoNix.SecurityServices.ActionSettingChecker;

namespace TalvoNix.SecurityServices
{
    [Flags]
    public enum InterfaceFlags
    {
        MenuItem = 1,
        Button = 2,
        AlwaysShowLabel = 4
    }

    public enum InterfacePriority
    {
        Low,
        Medium
    }

    public class Action
    {
        public Action(string identifier, Action parent)
        {
            Identifier = identifier;
            Parent = parent;
        }

        public string Identifier { get; }
        public Action Parent { get; }
        public float ToolBarIndex { get; set; }

        public event EventHandler<ActionEventArgs> ExecuteHandler;
        public event EventHandler<ActionSettingEventArgs> CustomIsEnabledHandler;

        internal void Execute(ActionEventArgs e) => ExecuteHandler?.Invoke(this, e);

        internal void CheckIsEnabled(ActionSettingEventArgs e) => CustomIsEnabledHandler?.Invoke(this, e);
    }

    public class ActionRepository
    {
        readonly Dictionary<(Type, string), Action> mActions = new Dictionary<(Type, string), Action>();

        ActionRepository()
        {
            Add(typeof(CostItemFactoryActionConsumer), "Tools", null, InterfaceFlags.MenuItem, InterfacePriority.Medium, "Tools");
        }

        public static ActionRepository Instance { get; } = new ActionRepository();

        public Action GetAction(Type consumer, string identifier)
        {
            mActions.TryGetValue((consumer, identifier), out Action action);
            return action;
        }

        public Action Add(Type consumer, string identifier, Action parent, InterfaceFlags flags, InterfacePriority priority, string caption, string icon = null)
        {
            return Add(consumer, identifier, parent, flags, priority, caption, Keys.None, icon);
        }

        public Action Add(Type consumer, string identifier, Action parent, InterfaceFlags flags, InterfacePriority priority, string caption, Keys shortcut, string icon)
        {
            Action action = new Action(identifier, parent);
            mActions[(consumer, identifier)] = action;
            return action;
        }
    }

    public class ActionEventArgs : EventArgs
    {
        public ActionEventArgs(Form parentForm)
        {
            ParentForm = parentForm;
        }

        public Form ParentForm { get; }
    }

    public class BusinessObjectActionEventArgs : ActionEventArgs
    {
        public BusinessObjectActionEventArgs(Form parentForm, Job job, IEditableObject[] selectedObjects, Control grid)
            : base(parentForm)
        {
            Job = job;
            SelectedObjects = selectedObjects;
            Grid = grid;
        }

        public Job Job { get; }
        public IEditableObject[] SelectedObjects { get; }
        public bool IsEmptySelection => SelectedObjects.Length == 0;
        public Control Grid { get; }

        public Form GetMainDialog() => ParentForm;
    }
}

namespace TalvoNix.SecurityServices.ActionSettingChecker
{
    public class ActionSettingEventArgs : EventArgs
    {
        public ActionSettingEventArgs(Action action, ActionEventArgs actionEventArgs)
        {
            Action = action;
            ActionEventArgs = actionEventArgs;
            Setting = true;
        }

        public Action Action { get; }
        public ActionEventArgs ActionEventArgs { get; }

        // Whether the action is enabled: true unless a handler says otherwise.
        public bool Setting { get; set; }
    }
}
