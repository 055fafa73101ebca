/*
 * Holds one shared table of display strings for units, currency signs, tare marks, number
 * separators and status labels. The table is filled once, when the first instance is built. The
 * static getString and setString calls both reach it through GetInstance.
 */
using System.Collections.Generic;
using System.Globalization;
using static ts_client.SimpleLogger;

namespace ts_client {
    /// <summary>
    /// Retentor dos textos aplicaçionais (não é possível carregar 
    /// através do VisualDesigner textos a partir de um provedor dinâmico)
    /// </summary>
    public class ApplicationStrings {
        private static volatile ApplicationStrings instance;
        private Dictionary<string, string> locales;

        /// <summary>
        /// Only the first constructed object loads the table and becomes the shared instance; any
        /// later object made with new keeps a null table.
        /// </summary>
        public ApplicationStrings() {
            if (instance == null) {
                instance = this;
                loadApplicationsTexts();
            }
        }

        /// <summary>
        /// The constructor assigns instance itself, so the assignment here stores that same object
        /// again.
        /// </summary>
        public static ApplicationStrings GetInstance() {
            if (instance == null) {
                instance = new ApplicationStrings();
            }

            return instance;
        }

        public static string getString(string key) {
            // An unknown key throws KeyNotFoundException instead of returning a default.
            return GetInstance().locales[key];
        }

        public static void setString(string key, string value) {
            // Dictionary.Add throws on an existing key, so setString("unit_0", ...) fails because
            // that key is already loaded.
            GetInstance().locales.Add(key, value);
        }

        /// <summary>
        /// Carrega os textos dos componentes da aplicação
        /// </summary>
        private void loadApplicationsTexts() {
            Logger.Trace("ApplicationStrings.loadApplicationsTexts");
            locales = new Dictionary<string, string>();

            locales.Add("unit_0", "kg");
            locales.Add("unit_0_100", "100g");
            locales.Add("unit_0_small", "g");
            locales.Add("unit_1", "lb");
            locales.Add("unit_l_100", "100lb");
            locales.Add("unit_1_small", "lb");

            locales.Add("unit_units", "un");

            locales.Add("unit_kjoules", "kj");
            locales.Add("unit_kcalories", "kcal");

            // The currency symbol is read from the current culture at load time, so later culture
            // changes do not update it.
            locales.Add("currency_sign_0", CultureInfo.CurrentCulture.NumberFormat.CurrencySymbol);
            locales.Add("currency_sign_1", "$");

            locales.Add("tare_sign_tare", "T");
            locales.Add("tare_sign_preset", "PT");

            locales.Add("decimal_sign", FormatedNumbersUtil.getDecimalSign().ToString() ?? "");
            locales.Add("thousand_sign", FormatedNumbersUtil.getThousandSign().ToString() ?? "");

            locales.Add("MIN_STATUS", "MIN");
            locales.Add("FIX_STATUS", "FIX");
            locales.Add("NET_STATUS", "NET");
        }
    }
}
