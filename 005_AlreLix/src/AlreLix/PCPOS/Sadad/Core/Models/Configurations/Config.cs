/*
 * Loads library settings once from sadadconfig.json beside the application and answers two kinds
 * of lookup: per-device modem settings and per-scenario values. Load builds Configs on first use
 * of Config; a missing, unreadable or null file yields an empty Configs, and errors are logged
 * rather than thrown. GetModemConfig picks the section named after the requested type, then the
 * device key, and converts that JObject. GetValue prefers the file's value, then the built-in
 * Defaults table, then default(T).
 */
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace AlreLix.PCPOS.Sadad.Core.Models.Configurations
{
    public enum TransactionScenario { Sale, Bill, Inquiry, Government, Magic, URLs }

    public enum ConfigValueName
    {
        IsAmountRequired, MinAmount, IsOrderIdRequired, IsSaleIdRequired, IsMultiSaleId, MaxSaleId, IsBillIdRequired, IsPayIdRequired,
        IsMultiAccount, MaxIban, IsMagicUsedWithWebService, AddData
    }

    /// <summary>
    /// پیکربندی دستگاه تحت شبکه (کلید: آدرس ایپی)
    /// </summary>
    public class Lan
    {
        /// <summary>
        /// These initial values stay for any property the device's JSON leaves out, since ToObject
        /// constructs the object first and then sets only the keys present.
        /// </summary>
        public int Port { get; set; } = 8888;
        public int Timeout { get; set; } = 30000;
        public string DeviceType { get; set; } = "BlueBird";
    }

    /// <summary>
    /// پیکربندی دستگاه سریال (کلید: نام پورت)
    /// </summary>
    public class Serial
    {
        public int BaudRate { get; set; } = 115200;
        public int DataBits { get; set; } = 8;
        public string Handshake { get; set; } = "None";
        public string Parity { get; set; } = "None";
        public string StopBits { get; set; } = "One";
        public int Timeout { get; set; } = 5000;
        public int TTD { get; set; } = 1;
        public string DeviceType { get; set; } = "BlueBird";
    }

    public class URL
    {
        public string Address { get; set; }
    }

    public class Configs
    {
        /// <summary>
        /// "Lan" یا "Serial" ← نام دستگاه ← پیکربندی آن
        /// </summary>
        public Dictionary<string, Dictionary<string, JObject>> Modems { get; set; }

        public Dictionary<TransactionScenario, Dictionary<ConfigValueName, JToken>> Values { get; set; }
    }

    /// <summary>
    /// پیکربندی کتابخانه از فایل sadadconfig.json کنار برنامه؛ در نبود آن (یا هر مقدار آن) پیش فرض های زیر به کار می روند
    /// </summary>
    public static class Config
    {
        public const string FileName = "sadadconfig.json";

        /// <summary>
        /// Keyed by scenario and value name; the values are boxed int or bool, so GetValue's cast
        /// needs T to be exactly that type, e.g. GetValue&lt;int&gt;(Sale, MinAmount) gives 1000.
        /// </summary>
        private static readonly Dictionary<(TransactionScenario, ConfigValueName), object> Defaults = new Dictionary<(TransactionScenario, ConfigValueName), object>
        {
            [(TransactionScenario.Sale, ConfigValueName.IsAmountRequired)] = true,
            [(TransactionScenario.Sale, ConfigValueName.MinAmount)] = 1000,
            [(TransactionScenario.Sale, ConfigValueName.MaxIban)] = 10,
            [(TransactionScenario.Bill, ConfigValueName.IsAmountRequired)] = true,
            [(TransactionScenario.Bill, ConfigValueName.MinAmount)] = 1000,
            [(TransactionScenario.Bill, ConfigValueName.IsBillIdRequired)] = true,
            [(TransactionScenario.Bill, ConfigValueName.IsPayIdRequired)] = true,
            [(TransactionScenario.Inquiry, ConfigValueName.IsAmountRequired)] = true,
            [(TransactionScenario.Inquiry, ConfigValueName.MinAmount)] = 1000,
            [(TransactionScenario.Inquiry, ConfigValueName.IsSaleIdRequired)] = true,
            [(TransactionScenario.Government, ConfigValueName.IsAmountRequired)] = true,
            [(TransactionScenario.Government, ConfigValueName.MinAmount)] = 1000,
            [(TransactionScenario.Government, ConfigValueName.IsSaleIdRequired)] = true,
            [(TransactionScenario.Government, ConfigValueName.MaxSaleId)] = 10,
        };

        /// <summary>
        /// Initialised once, on first access to Config; later edits to the file are not seen until
        /// the process restarts.
        /// </summary>
        public static Configs Configs { get; } = Load();

        private static Configs Load()
        {
            try
            {
                var path = Path.Combine(AppContext.BaseDirectory, FileName);
                if (File.Exists(path))
                {
                    // A file holding only "null" deserialises to null, hence the fallback;
                    // sections absent from the JSON stay null, which both getters check.
                    return JsonConvert.DeserializeObject<Configs>(File.ReadAllText(path)) ?? new Configs();
                }
            }
            catch (Exception ex)
            {
                Utility.LogPcPos(ex);
            }

            return new Configs();
        }

        public static T GetModemConfig<T>(string name) where T : class
        {
            // The section key is the type's simple name, so GetModemConfig<Serial>("COM3") reads
            // Modems["Serial"]["COM3"]; a null name or any missing level gives null.
            return Configs.Modems != null && Configs.Modems.TryGetValue(typeof(T).Name, out var modems) && name != null && modems.TryGetValue(name, out var modem)
                ? modem.ToObject<T>()
                : null;
        }

        public static T GetValue<T>(TransactionScenario scenario, ConfigValueName name)
        {
            if (Configs.Values != null && Configs.Values.TryGetValue(scenario, out var values) && values.TryGetValue(name, out var value))
            {
                return value.ToObject<T>();
            }

            // Example: with no file, GetValue<int>(Bill, MinAmount) returns 1000 and
            // GetValue<bool>(Sale, IsMultiAccount) returns false.
            return Defaults.TryGetValue((scenario, name), out var defaultValue) ? (T)defaultValue : default(T);
        }
    }
}
