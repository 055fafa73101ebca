/*
 * Stores AgentSettings as indented JSON in settings.json beside the running executable, and turns
 * start-at-login on or off through the current user's Run registry key. LoadSettings returns
 * defaults instead of throwing when the file is missing or can't be read. SaveSettings writes
 * every field except Scales, which it empties during serialization and then restores.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using Microsoft.Win32;
using AlreLix.Models;
using AlreLix.Services.Interfaces;

namespace AlreLix.Services
{
    public class SettingsService : ISettingsService
    {
        private const string RunKey = @"Software\\Microsoft\\Windows\\CurrentVersion\\Run";
        private const string AppName = "AlreLix";
        private const string SettingsFile = "settings.json";
        private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

        public bool GetAutoStart()
        {
            using var key = Registry.CurrentUser.OpenSubKey(RunKey, false);
            return key?.GetValue(AppName) != null;
        }

        /// <summary>
        /// Does nothing when the Run key can't be opened for writing or the executable path is
        /// unknown. Enabling stores the quoted executable path. Disabling passes false so a missing
        /// value isn't an error.
        /// </summary>
        public void SetAutoStart(bool enabled)
        {
            using var key = Registry.CurrentUser.OpenSubKey(RunKey, true);
            var exePath = Process.GetCurrentProcess().MainModule?.FileName;
            if (key is null || exePath is null) return;

            if (enabled)
            {
                key.SetValue(AppName, $"\"{exePath}\"");
            }
            else
            {
                key.DeleteValue(AppName, false);
            }
        }

        /// <summary>
        /// A missing file, a read or JSON error, or a JSON null all give a new default
        /// AgentSettings, so callers can't tell defaults from saved values.
        /// </summary>
        public AgentSettings LoadSettings()
        {
            var path = GetExecutableSettingsPath();
            if (!File.Exists(path))
            {
                return new AgentSettings();
            }

            try
            {
                var json = File.ReadAllText(path);
                return JsonSerializer.Deserialize<AgentSettings>(json) ?? new AgentSettings();
            }
            catch
            {
                return new AgentSettings();
            }
        }

        /// <summary>
        /// Scales is swapped for an empty list only during serialization, so the file always holds
        /// an empty Scales array. The finally block gives the caller's list back even if writing
        /// throws, and a null Scales comes back as an empty list.
        /// </summary>
        public void SaveSettings(AgentSettings settings)
        {
            var scales = settings.Scales ?? new List<ScaleSettings>();
            settings.Scales = new List<ScaleSettings>();

            try
            {
                var path = GetExecutableSettingsPath();
                var directory = Path.GetDirectoryName(path);
                if (!string.IsNullOrWhiteSpace(directory))
                {
                    Directory.CreateDirectory(directory);
                }

                var json = JsonSerializer.Serialize(settings, JsonOptions);
                File.WriteAllText(path, json);
            }
            finally
            {
                settings.Scales = scales;
            }
        }

        /// <summary>
        /// Falls back to AppContext.BaseDirectory when the main module's path is unavailable.
        /// </summary>
        private static string GetExecutableSettingsPath()
        {
            var exeDirectory = Path.GetDirectoryName(Process.GetCurrentProcess().MainModule?.FileName);
            if (!string.IsNullOrWhiteSpace(exeDirectory))
            {
                return Path.Combine(exeDirectory, SettingsFile);
            }

            return Path.Combine(AppContext.BaseDirectory, SettingsFile);
        }
    }
}
