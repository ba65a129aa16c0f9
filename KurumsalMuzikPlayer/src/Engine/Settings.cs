using Calsalor.Core;

namespace KurumsalMuzikPlayer.Engine
{
    // Motorun kalıcı ayarları (ayarlar.json).
    internal sealed class Settings
    {
        public int Volume { get; set; } = 80;

        public static Settings Load() => JsonFile.Read<Settings>(AppPaths.SettingsFile) ?? new Settings();

        public void Save() => JsonFile.Write(AppPaths.SettingsFile, this);
    }
}
