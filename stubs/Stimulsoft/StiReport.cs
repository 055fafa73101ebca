// Stand-in for the Stimulsoft report engine (Stimulsoft.Report.StiReport and its dictionary). A template (.mrt) is plain XML:
//   <StiReport><Variable Name="ReceiptNumber" Value="" /><DataSource Name="Details" />
//     <Band>text with {Variable}, {Today}, {Details.Column} or {Function(arg, "text")}</Band>
//     <Band DataSource="Details">repeated for each row of Details</Band></StiReport>
// Render fills the bands into text lines; Print sends them to the printer; the encrypted form is AES under the key given.
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Xml.Linq;
using Stimulsoft.Base;
using Stimulsoft.Report.Dictionary;

namespace Stimulsoft.Report
{
    public class StiPrinterSettings
    {
        public string PrinterName { get; set; }

        public int Copies { get; set; } = 1;
    }

    public class StiReport
    {
        private static readonly Regex Expression = new Regex(@"\{([^{}]+)\}");
        private XElement _template = new XElement("StiReport");
        private DataSet _registered;

        public StiReport()
        {
            Dictionary = new StiDictionary(this);
        }

        public StiDictionary Dictionary { get; private set; }

        public StiPrinterSettings PrinterSettings { get; } = new StiPrinterSettings();

        public string[] ReferencedAssemblies { get; set; } = { "System.dll", "System.Data.dll", "Stimulsoft.Report.dll" };

        public bool IsCompiled { get; private set; }

        public List<string> RenderedLines { get; } = new List<string>();

        public void Load(Stream stream)
        {
            if (stream == null)
            {
                throw new ArgumentNullException(nameof(stream));
            }

            // Only the plain XML laid out above is read. A template saved by the Stimulsoft
            // designer has no top-level Band, Variable or DataSource elements, so here it loads
            // with an empty dictionary and renders no bands.
            LoadTemplate(XDocument.Load(stream).Root);
        }

        public void Load(string path)
        {
            using var stream = File.OpenRead(path);
            Load(stream);
        }

        public void Save(Stream stream) => new XDocument(_template).Save(stream);

        public string SaveEncryptedReportToString(string key)
        {
            // This is the stub's own format: Base64 of a 16-byte IV followed by AES-CBC
            // ciphertext, keyed by the SHA-256 of the UTF-8 key. It does not open Stimulsoft's own
            // encrypted report files.
            using var aes = CreateAes(key);
            aes.GenerateIV();
            var plain = Encoding.UTF8.GetBytes(_template.ToString(SaveOptions.DisableFormatting));
            var cipher = aes.EncryptCbc(plain, aes.IV);
            return Convert.ToBase64String(aes.IV.Concat(cipher).ToArray());
        }

        public void LoadEncryptedReportFromString(string content, string key)
        {
            var bytes = Convert.FromBase64String(content);
            using var aes = CreateAes(key);
            var plain = aes.DecryptCbc(bytes.AsSpan(16), bytes.AsSpan(0, 16));
            LoadTemplate(XElement.Parse(Encoding.UTF8.GetString(plain)));
        }

        /// <summary>Checks the template against the registered functions and the referenced assemblies.</summary>
        public void Compile()
        {
            // Unlike Stimulsoft, which builds and compiles code for the report, this compiles
            // nothing. Each referenced name is loaded without its extension, so an assembly that
            // cannot be found throws here.
            foreach (var name in ReferencedAssemblies)
            {
                System.Reflection.Assembly.Load(Path.GetFileNameWithoutExtension(name));
            }

            foreach (Match match in Expression.Matches(string.Concat(_template.Elements("Band").Select(b => b.Value))))
            {
                var call = Regex.Match(match.Groups[1].Value, @"^\s*(\w+)\s*\(");
                if (call.Success && StiFunctions.Find(call.Groups[1].Value) == null)
                {
                    throw new InvalidOperationException("Unknown function in report: " + call.Groups[1].Value);
                }
            }

            IsCompiled = true;
        }

        public object Clone()
        {
            var copy = new StiReport { ReferencedAssemblies = (string[])ReferencedAssemblies.Clone(), IsCompiled = IsCompiled };
            copy.LoadTemplate(_template);
            return copy;
        }

        public Task RegDataAsync(DataSet dataSet, bool clearDataSources)
        {
            if (clearDataSources)
            {
                Dictionary.DataSources.Clear();
            }

            _registered = dataSet;
            return Task.CompletedTask;
        }

        public StiReport Render(bool showProgress)
        {
            RenderedLines.Clear();
            // showProgress is ignored, so no progress window appears. Without a license key, a
            // text line is added at the top of the output, where Stimulsoft draws a trial
            // watermark on the pages.
            if (StiLicense.LicenseKey == null)
            {
                RenderedLines.Add("Stimulsoft Reports - unlicensed (trial)");
            }

            foreach (var band in _template.Elements("Band"))
            {
                var sourceName = (string)band.Attribute("DataSource");
                var rows = string.IsNullOrEmpty(sourceName)
                    ? new DataRow[] { null }
                    : Dictionary.DataSources[sourceName]?.Table?.Rows.Cast<DataRow>().ToArray() ?? Array.Empty<DataRow>();
                foreach (var row in rows)
                {
                    RenderedLines.AddRange(Fill(band.Value, sourceName, row).Split('\n').Select(l => l.Trim()));
                }
            }

            return this;
        }

        public void Print(bool showPrintDialog)
        {
            if (RenderedLines.Count == 0)
            {
                Render(false);
            }

            // showPrintDialog is ignored, so no dialog appears even when it is true. Lines print
            // one per row in Tahoma 9, and a new page starts at the bottom margin.
            using var document = new PrintDocument();
            document.PrinterSettings.PrinterName = PrinterSettings.PrinterName;
            document.PrinterSettings.Copies = (short)Math.Max(1, PrinterSettings.Copies);
            var next = 0;
            using var font = new Font("Tahoma", 9);
            document.PrintPage += (_, e) =>
            {
                var y = e.MarginBounds.Top;
                while (next < RenderedLines.Count && y + font.Height <= e.MarginBounds.Bottom)
                {
                    e.Graphics.DrawString(RenderedLines[next++], font, Brushes.Black, e.MarginBounds.Left, y);
                    y += font.Height;
                }

                e.HasMorePages = next < RenderedLines.Count;
            };
            document.Print();
        }

        internal void Synchronize()
        {
            if (_registered == null)
            {
                return;
            }

            foreach (DataTable table in _registered.Tables)
            {
                var source = Dictionary.DataSources[table.TableName];
                if (source == null)
                {
                    Dictionary.DataSources.Add(new StiDataSource(table.TableName) { Table = table });
                }
                else
                {
                    source.Table = table;
                }
            }
        }

        private void LoadTemplate(XElement template)
        {
            _template = new XElement(template);
            Dictionary = new StiDictionary(this);
            foreach (var variable in _template.Elements("Variable"))
            {
                Dictionary.Variables.Add(new StiVariable((string)variable.Attribute("Name"), (string)variable.Attribute("Value")));
            }

            foreach (var source in _template.Elements("DataSource"))
            {
                Dictionary.DataSources.Add(new StiDataSource((string)source.Attribute("Name")));
            }
        }

        private string Fill(string text, string sourceName, DataRow row)
        {
            return Expression.Replace(text, m => Convert.ToString(Evaluate(m.Groups[1].Value.Trim(), sourceName, row)));
        }

        private object Evaluate(string expression, string sourceName, DataRow row)
        {
            if (expression.StartsWith("\"") && expression.EndsWith("\""))
            {
                return expression.Substring(1, expression.Length - 2);
            }

            var call = Regex.Match(expression, @"^(\w+)\s*\((.*)\)$");
            if (call.Success)
            {
                var function = StiFunctions.Find(call.Groups[1].Value)
                    ?? throw new InvalidOperationException("Unknown function in report: " + call.Groups[1].Value);
                var args = Regex.Split(call.Groups[2].Value, ",(?=(?:[^\"]*\"[^\"]*\")*[^\"]*$)")
                    .Where(a => a.Trim().Length > 0)
                    .Select(a => Evaluate(a.Trim(), sourceName, row))
                    .ToArray();
                var parameters = function.GetParameters();
                for (var i = 0; i < args.Length && i < parameters.Length; i++)
                {
                    args[i] = args[i] == null ? null : Convert.ChangeType(args[i], parameters[i].ParameterType);
                }

                var result = function.Invoke(null, args);
                return result is IEnumerable<string> list ? string.Join(", ", list) : result;
            }

            var dot = expression.IndexOf('.');
            if (expression == "Today")
            {
                return DateTime.Today;
            }

            if (dot < 0)
            {
                return Dictionary.Variables.Contains(expression) ? Dictionary.Variables[expression].ValueObject : null;
            }

            var table = expression.Substring(0, dot);
            var column = expression.Substring(dot + 1);
            var dataRow = table == sourceName ? row : Dictionary.DataSources[table]?.Table?.Rows.Cast<DataRow>().FirstOrDefault();
            return dataRow != null && dataRow.Table.Columns.Contains(column) ? dataRow[column] : null;
        }

        private static Aes CreateAes(string key)
        {
            var aes = Aes.Create();
            aes.Key = SHA256.HashData(Encoding.UTF8.GetBytes(key ?? string.Empty));
            return aes;
        }
    }
}
