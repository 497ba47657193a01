using System.IO;
using Newtonsoft.Json;

namespace FullScreenWebApp
{
    /// <summary>
    /// The chosen monitor and the offsets on it, kept as JSON in screen_settings.json.
    /// </summary>
    public class AppSettings
    {
        public int ScreenIndex { get; set; }
        public int OffsetX { get; set; }
        public int OffsetY { get; set; }

        /// <summary>
        /// A missing or garbled file gives screen 0 with no offsets.
        /// </summary>
        public static AppSettings Load(string path)
        {
            if (File.Exists(path))
            {
                try
                {
                    return JsonConvert.DeserializeObject<AppSettings>(File.ReadAllText(path)) ?? new AppSettings();
                }
                catch (JsonException)
                {
                    // Если файл настроек поврежден, используем настройки по умолчанию
                }
            }
            return new AppSettings();
        }

        public void Save(string path)
        {
            File.WriteAllText(path, JsonConvert.SerializeObject(this, Formatting.Indented));
        }
    }
}
