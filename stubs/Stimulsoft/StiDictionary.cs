// Stand-in for the Stimulsoft report dictionary (Stimulsoft.Report.Dictionary): variables, data sources and the
// functions that reports may call (StiFunctions.AddFunction).
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;

namespace Stimulsoft.Report.Dictionary
{
    public class StiVariable
    {
        public StiVariable(string name, object value)
        {
            Name = name;
            ValueObject = value;
        }

        public string Name { get; }

        public object ValueObject { get; set; }
    }

    public class StiVariablesCollection : List<StiVariable>
    {
        public StiVariable this[string name] => this.FirstOrDefault(v => v.Name == name);

        public bool Contains(string name) => this[name] != null;
    }

    public class StiDataSource
    {
        public StiDataSource(string name)
        {
            Name = name;
        }

        public string Name { get; }

        public DataTable Table { get; set; }
    }

    public class StiDataSourcesCollection : List<StiDataSource>
    {
        public StiDataSource this[string name] => this.FirstOrDefault(d => d.Name == name);
    }

    public class StiDictionary
    {
        private readonly StiReport _report;

        public StiDictionary(StiReport report)
        {
            _report = report;
        }

        public StiVariablesCollection Variables { get; } = new StiVariablesCollection();

        public StiDataSourcesCollection DataSources { get; } = new StiDataSourcesCollection();

        /// <summary>Creates a data source for each registered table, as the designer's "synchronize" does.</summary>
        public Task SynchronizeAsync()
        {
            _report.Synchronize();
            return Task.CompletedTask;
        }
    }

    public static class StiFunctions
    {
        private static readonly Dictionary<string, MethodInfo> Functions = new Dictionary<string, MethodInfo>();

        public static void AddFunction(string category, string name, string title, string description, Type type,
            Type returnType, string resultDescription, Type[] parameterTypes, string[] parameterNamesInvariant,
            string[] parameterDescriptions)
        {
            // Only the method is kept, found on type by name and parameter types. The category,
            // title, descriptions and parameter names go unused, whereas Stimulsoft lists them in
            // the designer's function dictionary.
            Functions[name] = type.GetMethod(name, parameterTypes)
                ?? throw new ArgumentException($"{type.FullName} has no method {name}.");
        }

        internal static MethodInfo Find(string name) => Functions.TryGetValue(name, out var method) ? method : null;
    }
}
