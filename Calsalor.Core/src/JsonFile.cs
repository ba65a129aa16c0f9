using System;
using System.IO;
using System.Text;
using Newtonsoft.Json;

namespace Calsalor.Core
{
    /// <summary>Küçük JSON dosyaları: okunamazsa varsayılan, yazılamazsa yalnızca günlüğe not.</summary>
    public static class JsonFile
    {
        public static T Read<T>(string path)
        {
            try
            {
                return File.Exists(path) ? JsonConvert.DeserializeObject<T>(File.ReadAllText(path, Encoding.UTF8)) : default(T);
            }
            catch (Exception e)
            {
                Log.Warn(Path.GetFileName(path) + " okunamadı: " + e.Message);
                return default(T);
            }
        }

        // Dosyanın tamamı geçici dosya üzerinden değiştirilir (Library ile aynı yol).
        public static void Write(string path, object data) { Library.WriteJson(path, data); }
    }
}
