// Stand-in for the maker's DRARIRA.WebDAV library (not to be had): a small WebDAV client over
// HTTP (PROPFIND, PUT, GET, DELETE) below Server/BasePath.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Linq;
using DRARIRA.CommonFunct.Classes;
using DRARIRA.WebDAV.Interfaces;
using DRARIRA.WebDAV.Models;

namespace DRARIRA.WebDAV.Models
{
    public class Resource
    {
        public string DisplayName { get; set; }

        /// <summary>null for a folder.</summary>
        public string ContentType { get; set; }
    }
}

namespace DRARIRA.WebDAV.Interfaces
{
    public interface IWebDAV
    {
        string Error { get; }

        /// <summary>The entries at remotePath, the folder itself first; null on failure.</summary>
        Task<IEnumerable<Resource>> ListAsync(string remotePath, int depth);

        Task<bool> UploadAsync(string remoteDirPath, Stream contentStream, string fileName);

        Task<Stream> DownloadAsync(string remoteFilePath);

        Task<bool> DeleteFileAsync(string remoteFilePath);
    }
}

namespace DRARIRA.WebDAV
{
    public static class LogFileDRARIRAWebDAV
    {
        public static string ProductName { get; set; } = "";

        public static LogToFile LOGFILE { get; } = new LogToFile();
    }

    public class WebDAVClient : IWebDAV
    {
        private static readonly XNamespace DAV = "DAV:";
        private readonly HttpClient m_oHttpClient;

        public string Server { get; set; }
        public string BasePath { get; set; }
        public string Error { get; private set; } = "";

        public WebDAVClient(string url, NetworkCredential credential, TimeSpan timeout, WebProxy proxy)
        {
            Server = url;
            var handler = new HttpClientHandler { Credentials = credential, PreAuthenticate = true, Proxy = proxy, UseProxy = proxy != null };
            m_oHttpClient = new HttpClient(handler) { Timeout = timeout };
        }

        private Uri GetUri(string remotePath)
        {
            var segments = (BasePath + "/" + remotePath).Split(new[] { '/', '\\' }, StringSplitOptions.RemoveEmptyEntries);
            return new Uri(Server.TrimEnd('/') + "/" + string.Join("/", segments.Select(Uri.EscapeDataString)));
        }

        /// <summary>Sends the request; a failure is kept in Error and logged, and gives null.</summary>
        private async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request)
        {
            try
            {
                var response = await m_oHttpClient.SendAsync(request);
                if (response.IsSuccessStatusCode)
                {
                    return response;
                }
                Error = (int)response.StatusCode + " " + response.ReasonPhrase;
                response.Dispose();
            }
            catch (Exception ex)
            {
                Error = (ex.InnerException ?? ex).Message;
            }
            LogFileDRARIRAWebDAV.LOGFILE._LogToFile(LogFileDRARIRAWebDAV.ProductName + ": " + request.Method + " " + request.RequestUri + " -> " + Error, false);
            return null;
        }

        public async Task<IEnumerable<Resource>> ListAsync(string remotePath, int depth)
        {
            var request = new HttpRequestMessage(new HttpMethod("PROPFIND"), GetUri(remotePath))
            {
                Content = new StringContent("<?xml version=\"1.0\"?><propfind xmlns=\"DAV:\"><prop><displayname/><getcontenttype/><resourcetype/></prop></propfind>", Encoding.UTF8, "application/xml")
            };
            request.Headers.Add("Depth", depth.ToString());
            using (var response = await SendAsync(request))
            {
                if (response == null)
                {
                    return null;
                }
                var xml = XDocument.Parse(await response.Content.ReadAsStringAsync());
                return xml.Root.Elements(DAV + "response").Select(entry =>
                {
                    // Only the properties the server has: those in a propstat with status 200.
                    var props = entry.Elements(DAV + "propstat")
                        .Where(p => ((string)p.Element(DAV + "status") ?? "").Contains(" 200"))
                        .SelectMany(p => p.Elements(DAV + "prop").Elements()).ToList();
                    string name = (string)props.FirstOrDefault(p => p.Name == DAV + "displayname");
                    if (string.IsNullOrEmpty(name))
                    {
                        name = Uri.UnescapeDataString(((string)entry.Element(DAV + "href")).TrimEnd('/').Split('/').Last());
                    }
                    bool isFolder = props.Any(p => p.Name == DAV + "resourcetype" && p.Element(DAV + "collection") != null);
                    return new Resource
                    {
                        DisplayName = name,
                        ContentType = isFolder ? null : (string)props.FirstOrDefault(p => p.Name == DAV + "getcontenttype") ?? "application/octet-stream"
                    };
                }).ToList();
            }
        }

        public async Task<bool> UploadAsync(string remoteDirPath, Stream contentStream, string fileName)
        {
            var request = new HttpRequestMessage(HttpMethod.Put, GetUri(remoteDirPath + "/" + fileName)) { Content = new StreamContent(contentStream) };
            using (var response = await SendAsync(request))
            {
                return response != null;
            }
        }

        public async Task<Stream> DownloadAsync(string remoteFilePath)
        {
            var response = await SendAsync(new HttpRequestMessage(HttpMethod.Get, GetUri(remoteFilePath)));
            if (response == null)
            {
                throw new WebException(Error);
            }
            return await response.Content.ReadAsStreamAsync();
        }

        public async Task<bool> DeleteFileAsync(string remoteFilePath)
        {
            using (var response = await SendAsync(new HttpRequestMessage(HttpMethod.Delete, GetUri(remoteFilePath))))
            {
                return response != null;
            }
        }
    }
}
