/*
 * Asks a version-check web service whether a newer build exists and packs the answer into an
 * UpdateCheckResult. The query carries a product id chosen from the app edition along with the
 * caller's version. The JSON reply is read for an update flag, the latest version, a download link
 * and a change list. Any failure, including a timeout, a non-success status or a missing field,
 * yields Success false.
 */
using EZLink.Common;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;

namespace EZLink.Services
{
    public class UpdateCheckResult
    {
        public bool HasUpdate { get; set; }
        public string LatestVersion { get; set; } = "";
        public string DownloadUrl { get; set; } = "";
        public List<string> Changes { get; set; } = new List<string>();
        public bool Success { get; set; }
    }

    public class UpdateService
    {
        public async Task<UpdateCheckResult> CheckUpdateAsync(string currentVersion, int timeoutSeconds = 8)
        {
            // Success starts false and is set true only after the reply parses as JSON.
            var result = new UpdateCheckResult { Success = false };
            
            try
            {
                using var client = new HttpClient();
                client.Timeout = TimeSpan.FromSeconds(timeoutSeconds);

                var payloadProductId = GlobalVariable.CurrentVersion switch
                {
                    AppVersionType.Enterprise => "ezlink-enterprise",
                    AppVersionType.Personal => "ezlink-personal",
                    _ => "ezlink"
                };

                var url = $"{GlobalVariable.VersionCheckUrl}?productId={payloadProductId}&currentVersion={currentVersion}";
                var response = await client.GetAsync(url);
                response.EnsureSuccessStatusCode();

                var json = await response.Content.ReadAsStringAsync();
                using var doc = JsonDocument.Parse(json);
                var root = doc.RootElement;

                // Success true means the service answered with valid JSON, even when there is no
                // update.
                result.Success = true;
                
                // If hasUpdate is missing, HasUpdate stays false and no other field is read.
                if (root.TryGetProperty("hasUpdate", out var hasUpdateProp))
                {
                    result.HasUpdate = hasUpdateProp.GetBoolean();
                }

                if (result.HasUpdate)
                {
                    // When HasUpdate is true, latestVersion and downloadUrl must exist.
                    // GetProperty throws if either is missing, and the catch below then turns
                    // Success back to false.
                    result.LatestVersion = root.GetProperty("latestVersion").GetString() ?? "";
                    var rawDownloadUrl = root.GetProperty("downloadUrl").GetString() ?? "";
                    // The file name is swapped per edition: a link ending in EZLink.zip becomes
                    // EZLink-Enterprise.zip for Enterprise.
                    if (GlobalVariable.CurrentVersion == AppVersionType.Enterprise)
                        rawDownloadUrl = rawDownloadUrl.Replace("EZLink.zip", "EZLink-Enterprise.zip");
                    else if (GlobalVariable.CurrentVersion == AppVersionType.Personal)
                        rawDownloadUrl = rawDownloadUrl.Replace("EZLink.zip", "EZLink-Personal.zip");
                    
                    // A link not starting with http is treated as a path. It is joined to the
                    // check URL with its /api/version/check part removed.
                    var baseUrl = GlobalVariable.VersionCheckUrl.Replace("/api/version/check", "");
                    result.DownloadUrl = rawDownloadUrl.StartsWith("http") ? rawDownloadUrl : $"{baseUrl}{rawDownloadUrl}";

                    // Each entry of changes is read as a string, and null or empty entries are
                    // skipped.
                    if (root.TryGetProperty("changes", out var changesProp))
                    {
                        foreach (var change in changesProp.EnumerateArray())
                        {
                            var str = change.GetString();
                            if (!string.IsNullOrEmpty(str)) result.Changes.Add(str);
                        }
                    }
                }
            }
            catch (Exception)
            {
                result.Success = false;
            }

            return result;
        }
    }
}
