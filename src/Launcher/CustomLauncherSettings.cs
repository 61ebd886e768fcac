using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using Microsoft.Win32;

namespace Launcher
{
    /// <summary>
    /// The launcher's settings, kept as values under one HKEY_CURRENT_USER key: each getter reads the
    /// registry and each setter writes it back.
    /// </summary>
    public class CustomLauncherSettings
    {
        private const string KeyPath = @"Software\Launcher";

        public static CustomLauncherSettings Singleton { get; } = new CustomLauncherSettings();

        /// <summary>
        /// Where no path is stored yet, a file under local application data, whose folder is created
        /// so the first save can write it.
        /// </summary>
        public string TranslatorConfigOutput
        {
            get
            {
                if (Read(nameof(TranslatorConfigOutput)) is string path)
                    return path;
                var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Launcher");
                Directory.CreateDirectory(folder);
                return Path.Combine(folder, "TranslatorConfig.xml");
            }
            set => Write(nameof(TranslatorConfigOutput), value);
        }

        public bool CompositionMode
        {
            get => Read(nameof(CompositionMode)) is int mode && mode != 0;
            set => Write(nameof(CompositionMode), value ? 1 : 0);
        }

        /// <summary>
        /// Stored as one JSON value; edits to the items are kept once the list is assigned back.
        /// </summary>
        public List<InstanceSetting> InstanceSettings
        {
            get => JsonSerializer.Deserialize<List<InstanceSetting>>(Read(nameof(InstanceSettings)) as string ?? "[]");
            set => Write(nameof(InstanceSettings), JsonSerializer.Serialize(value));
        }

        private static object Read(string name)
        {
            using (var key = Registry.CurrentUser.OpenSubKey(KeyPath))
                return key?.GetValue(name);
        }

        private static void Write(string name, object value)
        {
            using (var key = Registry.CurrentUser.CreateSubKey(KeyPath))
                key.SetValue(name, value);
        }
    }

    /// <summary>
    /// One launcher instance: its output mode (an Output_Type by position) and its frame lock.
    /// </summary>
    public class InstanceSetting
    {
        public int OutputMode { get; set; }
        public bool FrameLock { get; set; }
    }
}
