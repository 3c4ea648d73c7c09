// The host's part and no more: reads a job, loads the plug-in as the host does, opens the cost item register.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using TalvoNix.CostItemServices;
using TalvoNix.CostItemServices.GUI;
using TalvoNix.JobServices;
using TalvoNix.Model.Client.Plugin;
using TalvoNix.PluginServices;

namespace Example
{
    public static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            Job job = ReadJob(args[0]);
            IPlugin plugin = new ModelClientPluginLoader();
            plugin.Load();
            Application.Run(new CostItemRegisterDialog(job));
        }

        // One cost item a line, tab-separated: WBS code, parent WBS code (empty at the top level), description,
        // take-off quantity, units, then UserDefined12 to UserDefined15 (may be empty).
        public static Job ReadJob(string path)
        {
            Job job = new Job();
            foreach (string[] fields in File.ReadLines(path).Where(line => line.Length > 0).Select(line => line.Split('\t')))
            {
                CostItem costItem = new CostItem
                {
                    WbsCode = fields[0],
                    Description = fields[2],
                    TakeOffQuantity = double.Parse(fields[3], CultureInfo.InvariantCulture),
                    UnitOfMeasure = fields[4],
                    UserDefined12 = fields.ElementAtOrDefault(5),
                    UserDefined13 = fields.ElementAtOrDefault(6),
                    UserDefined14 = fields.ElementAtOrDefault(7),
                    UserDefined15 = fields.ElementAtOrDefault(8)
                };
                job.Add(costItem, CostItemFactory.GetFactory().GetCostItem(job, fields[1]));
            }
            return job;
        }
    }
}
