// Stand-in for the DevExpress types that the plug-in and the host stand-in name: plain WinForms underneath.
using System;
using System.Windows.Forms;

namespace DevExpress.Data
{
    public class SelectionChangedEventArgs : EventArgs
    {
    }

    public delegate void SelectionChangedEventHandler(object sender, SelectionChangedEventArgs e);
}

namespace DevExpress.XtraEditors
{
    // The form class that the host's forms derive from.
    public class XtraForm : Form
    {
    }
}

namespace DevExpress.XtraGrid.Columns
{
    // A grid column bound to a field of the rows' objects.
    public class GridColumn : DataGridViewTextBoxColumn
    {
        public GridColumn(string fieldName, string caption)
        {
            DataPropertyName = fieldName;
            HeaderText = caption;
        }
    }
}

namespace DevExpress.XtraBars
{
    // The kinds of bar item a ribbon button can be.
    public enum ControlType
    {
        Button,
        CheckButton
    }
}

namespace DevExpress.Utils
{
    public enum IconSize
    {
        Small,
        Large
    }
}
