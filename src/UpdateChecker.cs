/*
 * Downloads the release manifest and reads the entry for this client's platform. It returns an
 * UpdateInfo only when that entry's version is newer than the running one; an older or equal
 * version, a missing entry, an unparsable version and any download or parse failure give null,
 * and failures are logged. It never throws, because MainWindow starts it without awaiting it.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace BrivoDor.Win7
{
    internal static class UpdateChecker
    {
        public static async Task<UpdateInfo> CheckAsync(string currentVersion, string manifestUrl = AppConfig.UpdateManifestUrl)
        {
            try
            {
                string json;
                using (var client = new HttpClient())
                {
                    json = await client.GetStringAsync(manifestUrl).ConfigureAwait(false);
                }

                // 清单按平台分条目:{"windows7": {"version": ..., "fileName": ..., "url": ...}}
                var entry = JObject.Parse(json)[AppConfig.PlatformKey] as JObject;
                if (entry == null) return null;

                var latestText = (string)entry["version"];
                Version latest, current;
                if (!Version.TryParse(latestText, out latest)
                    || !Version.TryParse(currentVersion, out current)
                    || latest <= current)
                {
                    return null;
                }

                var url = (string)entry["url"];
                return new UpdateInfo
                {
                    Version = latestText,
                    FileName = (string)entry["fileName"],
                    Url = string.IsNullOrWhiteSpace(url) ? AppConfig.DownloadPageUrl : url,
                };
            }
            catch (Exception ex)
            {
                AppLog.Write("update check: " + ex.Message);
                return null;
            }
        }
    }
}
