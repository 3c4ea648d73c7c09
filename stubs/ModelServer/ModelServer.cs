// Stand-in for the 3D model viewer: a small HTTP server on localhost:8084 that answers the plug-in's
// ExternalRequest commands from a model file, one object a line as Name=Value pairs joined by ';'.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;

namespace ModelViewer
{
    public class ModelServer
    {
        readonly HttpListener mListener = new HttpListener();
        readonly List<Dictionary<string, string>> mObjects;
        readonly List<Dictionary<string, string>> mSelection = new List<Dictionary<string, string>>();
        readonly Dictionary<string, Dictionary<string, string>> mDtos = new Dictionary<string, Dictionary<string, string>>();

        public ModelServer(string modelFile)
        {
            mObjects = File.ReadLines(modelFile).Where(line => line.Trim().Length > 0)
                .Select(line => Properties(line.Split(';'))).ToList();
            mListener.Prefixes.Add("http://localhost:8084/");
        }

        static void Main(string[] args)
        {
            new ModelServer(args[0]).Start();
            Console.WriteLine("Model viewer stand-in on http://localhost:8084/ with " + args[0]);
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start()
        {
            mListener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            mListener.Close();
        }

        void Serve()
        {
            while (mListener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = mListener.GetContext();
                }
                catch (Exception)
                {
                    return; // stopped
                }
                string request = new StreamReader(context.Request.InputStream).ReadToEnd();
                byte[] answer = Encoding.UTF8.GetBytes(Answer(request));
                context.Response.ContentLength64 = answer.Length;
                context.Response.OutputStream.Write(answer, 0, answer.Length);
                context.Response.Close();
            }
        }

        static Dictionary<string, string> Properties(IEnumerable<string> pairs)
        {
            Dictionary<string, string> properties = new Dictionary<string, string>();
            foreach (string[] pair in pairs.Select(pair => pair.Split(new[] { '=' }, 2)).Where(pair => pair.Length == 2))
                properties[pair[0]] = pair[1];
            return properties;
        }

        static string Value(Dictionary<string, string> properties, string name)
        {
            return properties.TryGetValue(name, out string value) ? value : null;
        }

        string Answer(string request)
        {
            string[] lines = request.Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries);
            string command = lines.FirstOrDefault() ?? "";
            Console.WriteLine("Received " + string.Join("; ", lines));
            Dictionary<string, string> parameters = Properties(lines.Skip(1));
            switch (command)
            {
                case "CREATE DTO":
                    return CreateDto(parameters);
                case "SELECT TAG":
                    return SelectTag(parameters);
                case "REQUEST ESTIMATE QUANTITIES":
                    return EstimateQuantities();
                default:
                    return "ERROR: unknown command " + command;
            }
        }

        // Keeps the DTO; a non-group DTO with selectors becomes the CBS of the objects that match them all.
        string CreateDto(Dictionary<string, string> dto)
        {
            string name = Value(dto, "DtoName");
            if (string.IsNullOrEmpty(name))
                return "ERROR: CREATE DTO without DtoName";
            mDtos[name] = dto;
            Console.WriteLine("DTOs: " + string.Join(", ", mDtos.Keys));

            var selectors = dto.Keys.Where(key => key.StartsWith("Selector") && key.EndsWith("Name"))
                .Select(key => new { Name = dto[key], Value = Value(dto, key.Substring(0, key.Length - 4) + "Value") })
                .ToList();
            if (Value(dto, "DtoIsGroup") == "true" || selectors.Count == 0)
                return "OK";

            List<Dictionary<string, string>> matches = mObjects
                .Where(o => selectors.All(selector => Value(o, selector.Name) == selector.Value)).ToList();
            foreach (Dictionary<string, string> o in matches)
            {
                o["CBS"] = name;
                o["Units"] = Value(dto, "Units");
            }
            Console.WriteLine("CBS " + name + " given to: " + string.Join(", ", matches.Select(o => Value(o, "Id"))));
            return "OK";
        }

        string SelectTag(Dictionary<string, string> parameters)
        {
            string tagName = Value(parameters, "tagName");
            string tagValue = Value(parameters, "tagValue");
            List<Dictionary<string, string>> tagged = mObjects.Where(o => Value(o, tagName) == tagValue).ToList();

            if (Value(parameters, "ClearPreviousSelection") == "true"
                || (tagged.Count == 0 && Value(parameters, "ClearSelectionOnMissingTag") == "true"))
                mSelection.Clear();
            mSelection.AddRange(tagged.Except(mSelection).ToList());

            Console.WriteLine("Selected: " + string.Join(", ", mSelection.Select(o => Value(o, "Id")))
                + " (FrameSelected=" + Value(parameters, "FrameSelected") + ")");
            return "OK";
        }

        // "OK", then CBS=, QTY= (the sum) and Units= for each CBS of the model, in order of first appearance.
        string EstimateQuantities()
        {
            List<string> lines = new List<string> { "OK" };
            foreach (IGrouping<string, Dictionary<string, string>> cbs in mObjects.Where(o => o.ContainsKey("CBS")).GroupBy(o => o["CBS"]))
            {
                double quantity = cbs.Sum(o => double.Parse(Value(o, "QTY") ?? "0", CultureInfo.InvariantCulture));
                lines.Add("CBS=" + cbs.Key);
                lines.Add("QTY=" + quantity.ToString(CultureInfo.InvariantCulture));
                lines.Add("Units=" + Value(cbs.First(), "Units"));
            }
            return string.Join("\r\n", lines);
        }
    }
}
