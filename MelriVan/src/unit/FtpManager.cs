/*
 * Fetches version manifests and files from an FTP server whose base address and login come from
 * application settings, and reports results through callbacks rather than return values.
 * ReadSoftwareVersion and ReadFirmwareVersion both go through ReadVersion, which downloads a JSON
 * array and fills an FtpInfo from the entry whose name matches. DownloadSoftware and
 * DownloadFirmware both go through DownloadFile, which queries the file size and then streams the
 * file into the matching local folder while reporting DlInfo progress. Local paths come from
 * DirectoryManager, so its Init must run before any download.
 */
using System;
using System.Configuration;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MelriVan.unit;

public class FtpManager
{
    #region Property

    /// <summary>
    /// Falls back to a built-in base address when the setting is absent; the username and password
    /// have no fallback and are null when their settings are missing.
    /// </summary>
    private static string mainUrl = ConfigurationManager.AppSettings["UpdateUrl"] ?? "ftp://updates.example:21/app/release";

    private static string username = ConfigurationManager.AppSettings["UpdateUser"];

    private static string password = ConfigurationManager.AppSettings["UpdatePassword"];

    #endregion

    #region Method

    public FtpManager() { }

    public static void ReadSoftwareVersion(string name, Action<FtpInfo> callback)
    {
        ReadVersion(mainUrl + "/software.json", name, callback);
    }

    public static void ReadFirmwareVersion(string name, Action<FtpInfo> callback)
    {
        ReadVersion(mainUrl + "/firmware.json", name, callback);
    }

    /// <summary>
    /// The callback receives State "info" with the entry's fields on a match, "noDevice" when no
    /// entry has that name, and "error" when the request, the parse or a field conversion fails,
    /// for example a missing fileName or a non-numeric size.
    /// </summary>
    private static void ReadVersion(string url, string name, Action<FtpInfo> callback)
    {
        FtpInfo info = new FtpInfo();
        info.State = "error";

        try
        {
            FtpWebRequest request = (FtpWebRequest)WebRequest.Create(url);
            request.Method = WebRequestMethods.Ftp.DownloadFile;
            request.Credentials = new NetworkCredential(username, password);

            using (StreamReader streamReader = new StreamReader(
                       ((FtpWebResponse)request.GetResponse()).GetResponseStream()))
            {
                JArray list =
                    (JArray)JsonConvert.DeserializeObject(streamReader.ReadToEnd());
                // Name matching is exact and case-sensitive; the first matching entry wins and the
                // rest of the list is skipped.
                foreach (JToken product in list)
                {
                    JObject obj = (JObject)product;
                    if (obj != null)
                    {
                        if (obj.ContainsKey("name") && obj["name"].ToString().Equals(name))
                        {
                            info.State = "info";
                            info.Name = obj["name"].ToString();
                            info.FileName = obj["fileName"].ToString();
                            info.Version = obj["version"].ToString();
                            info.Size = int.Parse(obj["size"].ToString());
                            if (callback != null)
                            {
                                callback(info);
                            }
                            // Returning straight after the callback keeps the fall-through
                            // callback at the end from firing a second time for the same lookup.
                            request.Abort();
                            return;
                        }
                    }
                }
            }

            info.State = "noDevice";
            request.Abort();
        }
        catch (Exception ex)
        {
            Debug.WriteLine(ex.Message);
            info.State = "error";
        }
        if (callback != null)
        {
            callback(info);
        }
    }

    public static async Task DownloadSoftware(string filename, Action<DlInfo> callback)
    {
        string url = mainUrl + "/software/" + filename;
        string path = DirectoryManager.SoftwarePath + "/" + filename;
        await DownloadFile(url, path, callback);
    }

    public static async Task DownloadFirmware(string filename, Action<DlInfo> callback)
    {
        string url = mainUrl + "/firmware/" + filename;
        string path = DirectoryManager.FirmwarePath + "/" + filename;
        await DownloadFile(url, path, callback);
    }

    /// <summary>
    /// The work runs on a thread-pool thread, so callbacks arrive off the calling thread. Two
    /// requests are made because the FTP size query and the download are separate commands, and the
    /// size is the denominator for progress.
    /// </summary>
    private static async Task DownloadFile(string url, string path, Action<DlInfo> callback)
    {
        await Task.Run(() => {
            DlInfo info = new DlInfo();
            info.State = "error";

            try
            {
                FtpWebRequest request = (FtpWebRequest)WebRequest.Create(url);
                request.Credentials = new NetworkCredential(username, password);
                request.Method = WebRequestMethods.Ftp.GetFileSize;

                long totalLength = 0;
                using (FtpWebResponse response = (FtpWebResponse)request.GetResponse())
                {
                    totalLength = response.ContentLength;
                    Debug.WriteLine(string.Format("File Size:{0}", totalLength));
                }

                request = (FtpWebRequest)WebRequest.Create(url);
                request.Credentials = new NetworkCredential(username, password);
                request.Method = WebRequestMethods.Ftp.DownloadFile;
                info.Path = path;

                using (FtpWebResponse response = (FtpWebResponse)request.GetResponse())
                {
                    using (Stream stream = response.GetResponseStream())
                    {
                        // FileMode.Create overwrites any existing file of the same name, so a
                        // repeated download replaces the earlier copy.
                        using (FileStream targetStream = new FileStream(path, FileMode.Create))
                        {
                            byte[] buffer = new byte[1024];
                            long totalBytesRead = 0;
                            int bytesRead;
                            while ((bytesRead = stream.Read(buffer, 0, buffer.Length)) > 0)
                            {
                                targetStream.Write(buffer, 0, bytesRead);
                                totalBytesRead += bytesRead;
                                // Progress is a percentage of the size reported earlier. With
                                // totalLength 4096, four full 1024-byte reads bring totalBytesRead
                                // to 4096 and progress to 100. Reads may return fewer bytes, so
                                // the steps can be uneven.
                                float progress = (float)totalBytesRead / totalLength * 100;
                                // The same DlInfo instance is mutated and passed on every
                                // callback, so a receiver holding a reference sees later values.
                                // No separate completion state is sent; the last progress report
                                // is the only sign that the download finished.
                                info.State = "progress";
                                info.Progress = progress;
                                if (callback != null)
                                {
                                    callback(info);
                                }
                            }
                        }
                    }
                }
                request.Abort();
            }
            catch (Exception ex)
            {
                Debug.WriteLine(ex.Message);
                // On failure the callback gets State "error". Path is already set if the size
                // query succeeded.
                info.State = "error";
                if (callback != null)
                {
                    callback(info);
                }
            }
        });
    }

    #endregion
}

/// <summary>
/// Size keeps int.MinValue until a matching entry's size parses.
/// </summary>
public class FtpInfo
{
    public string State = string.Empty;
    public string Name = string.Empty;
    public string FileName = string.Empty;
    public string Version = string.Empty;
    public int Size = int.MinValue;
}

/// <summary>
/// Path is filled once the size query succeeds, and Progress holds a percentage.
/// </summary>
public class DlInfo
{
    public float Progress = 0;
    public string State = string.Empty;
    public string Path = string.Empty;
}
