// Stand-in for the host program's plug-in, job and cost item services: a job held in memory.
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using TalvoNix.CostItemServices;
using TalvoNix.JobServices;
using TalvoNix.UtilityServices.Configuration;

namespace TalvoNix.PluginServices
{
    public interface IPlugin
    {
        void Load();
    }
}

namespace TalvoNix.JobServices
{
    public class Job
    {
        // The job item is the parent of the top-level cost items; it is not one of the job's cost items.
        readonly CostItem mJobItem = new CostItem { IsJobItem = true };

        public BindingList<CostItem> CostItems { get; } = new BindingList<CostItem>();

        public void Add(CostItem costItem, CostItem parent)
        {
            costItem.ParentCostItem = parent ?? mJobItem;
            costItem.ParentCostItem.mChildCostItems.Add(costItem);
            CostItems.Add(costItem);
        }
    }
}

namespace TalvoNix.CostItemServices
{
    public class CostItem : IEditableObject, INotifyPropertyChanged
    {
        internal readonly List<CostItem> mChildCostItems = new List<CostItem>();
        double mTakeOffQuantity;

        public string WbsCode { get; set; }
        public string Description { get; set; }
        public string UnitOfMeasure { get; set; }
        public string UserDefined12 { get; set; }
        public string UserDefined13 { get; set; }
        public string UserDefined14 { get; set; }
        public string UserDefined15 { get; set; }
        public bool IsJobItem { get; set; }
        public CostItem ParentCostItem { get; internal set; }
        public IEnumerable<CostItem> ChildCostItems => mChildCostItems;

        public double TakeOffQuantity
        {
            get { return mTakeOffQuantity; }
            set
            {
                mTakeOffQuantity = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(TakeOffQuantity)));
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        void IEditableObject.BeginEdit() { }
        void IEditableObject.EndEdit() { }
        void IEditableObject.CancelEdit() { }
    }

    public class CostItemFactory
    {
        static readonly CostItemFactory mFactory = new CostItemFactory();

        public static CostItemFactory GetFactory() => mFactory;

        public CostItem GetCostItem(Job job, string wbsCode) => job.CostItems.FirstOrDefault(ci => ci.WbsCode == wbsCode);

        public IEnumerable GetBusinessObjects(Job job) => job.CostItems;

        // Sets the cost item's column to the value, as an edit in the register would.
        public void ProcessDataColumnEvent(CostItem costItem, string columnName, object value, InputSource source, out bool changed)
        {
            var column = typeof(CostItem).GetProperty(columnName);
            column.SetValue(costItem, Convert.ChangeType(value is Quantity quantity ? quantity.Value : value, column.PropertyType));
            changed = true;
        }
    }

    public class Quantity
    {
        public Quantity(CostItem costItem, double value, ViewDependentValueType valueType)
        {
            Value = value;
        }

        public double Value { get; }
    }

    public enum InputSource
    {
        FromBom
    }

    // The consumer type under which the cost item actions are registered.
    public class CostItemFactoryActionConsumer
    {
    }
}
