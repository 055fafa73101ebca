/*
 * Lists printer names and reads or replaces the agent settings.
 */
using System.Collections.Generic;
using AlreLix.Models;

namespace AlreLix.Services.Interfaces
{
    public interface IPrinterService
    {
        List<string> GetPrinters();
        AgentSettings GetSettings();
        void UpdateSettings(AgentSettings settings);
    }
}
