/*
 * Lists installed printer names through System.Drawing.Printing and passes settings reads and
 * writes straight to the injected ISettingsService.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing.Printing;
using System.Linq;
using AlreLix.Models;
using AlreLix.Services.Interfaces;

namespace AlreLix.Services
{
    public class PrinterService : IPrinterService
    {
        private readonly ISettingsService _settingsService;

        public PrinterService(ISettingsService settingsService)
        {
            _settingsService = settingsService;
        }

        /// <summary>
        /// A Win32Exception while enumerating printers yields an empty list instead of propagating.
        /// </summary>
        public List<string> GetPrinters()
        {
            try
            {
                return PrinterSettings.InstalledPrinters.Cast<string>().ToList();
            }
            catch (Win32Exception)
            {
                return new List<string>();
            }
        }

        public AgentSettings GetSettings() => _settingsService.LoadSettings();
        public void UpdateSettings(AgentSettings settings) => _settingsService.SaveSettings(settings);
    }
}
