using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace PocketLabSetup
{
    class SetupError : Exception
    {
        public SetupError(string message) : base(message) { }
    }

    static class Core
    {
        public delegate void Progress(string text, double fraction);
        public static string Server = "https://keys.pocketlab.example";
        public static volatile bool Cancel;

        // Only a plausibility check for every keystroke: the key server decides.
        public static bool KeyLooksValid(string key)
        {
            return key != null && Regex.IsMatch(key.Trim().Replace("-", ""), "^[A-Za-z0-9]{16,}$");
        }

        public static string CheckDestination(string dir, long need)
        {
            if (string.IsNullOrWhiteSpace(dir)) return "Укажите папку для установки.";
            string root = null;
            try { root = Path.GetPathRoot(dir); }
            catch (ArgumentException) { }
            if (string.IsNullOrEmpty(root) || dir.Substring(root.Length).Split('\\', '/').Any(p => p.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0))
                return "Укажите полный путь к папке, например D:\\PocketLab.";
            DriveInfo di;
            try
            {
                di = new DriveInfo(root);
                if (!di.IsReady) di = null;
            }
            catch (Exception) { di = null; }
            if (di == null) return "Диск " + root + " не найден или не готов.";
            if (need > 0 && di.AvailableFreeSpace < need)
                return "На диске " + root + " недостаточно места: нужно " + Gb(need) + " ГБ, свободно " + Gb(di.AvailableFreeSpace) + " ГБ.";
            return null;
        }
        static string Gb(long n) { return (n / 1073741824.0).ToString("0.0"); }

        public static string Install(string key, string dir, Progress progress, out string cmd)
        {
            cmd = null;
            string why = !KeyLooksValid(key) ? "Проверьте ключ покупателя: он пришёл на почту после оплаты." : CheckDestination(dir, 0);
            if (why != null) throw new SetupError(why);
            progress("Проверка ключа…", 0);
            var js = new JavaScriptSerializer();
            Dictionary<string, object> ans;
            using (var wc = new WebClient())
            {
                wc.Encoding = Encoding.UTF8;
                wc.Headers[HttpRequestHeader.ContentType] = "application/json";
                try { ans = js.Deserialize<Dictionary<string, object>>(wc.UploadString(Server.TrimEnd('/') + "/activate", js.Serialize(new { key = key.Trim() }))); }
                catch (WebException ex)
                {
                    var r = ex.Response as HttpWebResponse;
                    if (r == null || (int)r.StatusCode / 100 != 4) throw;
                    string msg;
                    using (var sr = new StreamReader(r.GetResponseStream(), Encoding.UTF8))
                        msg = js.Deserialize<Dictionary<string, object>>(sr.ReadToEnd())["error"] as string;
                    throw new SetupError(msg);
                }
            }
            string ver = (string)ans["version"], url = (string)ans["url"];
            why = CheckDestination(dir, Convert.ToInt64(ans["size"]));
            if (why != null) throw new SetupError(why);
            Directory.CreateDirectory(dir);
            string zip = Path.Combine(dir, "PocketLab-" + ver + ".zip");
            using (var wc = new WebClient())
            using (var src = wc.OpenRead(url))
            using (var f = File.Create(zip))
            {
                long total = Convert.ToInt64(wc.ResponseHeaders[HttpResponseHeader.ContentLength] ?? "0"), got = 0;
                var buf = new byte[81920];
                int n;
                while ((n = src.Read(buf, 0, buf.Length)) > 0)
                {
                    if (Cancel) throw new SetupError("Установка отменена.");
                    f.Write(buf, 0, n);
                    got += n;
                    progress("Скачивание… " + (got >> 20) + " из " + (total >> 20) + " МБ", total > 0 ? (double)got / total : 0);
                }
            }
            progress("Распаковка…", 1);
            using (var za = ZipFile.OpenRead(zip))
                foreach (var e in za.Entries)
                {
                    string t = Path.Combine(dir, e.FullName);
                    Directory.CreateDirectory(Path.GetDirectoryName(t));
                    if (e.Name != "") e.ExtractToFile(t, true);
                }
            File.Delete(zip);
            cmd = Path.Combine(dir, "PocketLab.exe");
            return ver;
        }
    }
}
