/*
 * Reads and sets the auto-start flag, and loads and saves agent settings.
 */
using AlreLix.Models;

namespace AlreLix.Services.Interfaces
{
    public interface ISettingsService
    {
        bool GetAutoStart();
        void SetAutoStart(bool enabled);
        AgentSettings LoadSettings();
        void SaveSettings(AgentSettings settings);
    }
}
