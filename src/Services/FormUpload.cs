using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;

namespace synchronizer.Services
{
    /// <summary>
    /// Posts form fields as multipart/form-data. A value written "file://PATH" sends the contents
    /// of the file at PATH under the field's name, with the file's own name; other values are sent
    /// as text fields.
    /// </summary>
    public static class FormUpload
    {
        private static readonly Encoding Encoding = new UTF8Encoding(false);

        private const string FilePrefix = "file://";

        /// <summary>
        /// Returns the server's response, also when it answers with an error status, so the caller
        /// can check the status code. The caller disposes the response.
        /// </summary>
        public static HttpWebResponse multipartFormDataPost(string url, Action<HttpWebRequest> requestConfiguration, Dictionary<string, string> nameValues)
        {
            var boundary = "----------" + Guid.NewGuid().ToString("N");

            var request = (HttpWebRequest) WebRequest.Create(url);
            request.Method = "POST";
            request.ContentType = "multipart/form-data; boundary=" + boundary;
            request.KeepAlive = false;
            requestConfiguration?.Invoke(request);

            using (var requestStream = request.GetRequestStream())
            {
                foreach (var nameValue in nameValues)
                {
                    WriteText(requestStream, "--" + boundary + "\r\n");
                    if (nameValue.Value != null && nameValue.Value.StartsWith(FilePrefix, StringComparison.OrdinalIgnoreCase))
                    {
                        var filePath = nameValue.Value.Substring(FilePrefix.Length);
                        WriteText(requestStream,
                            $"Content-Disposition: form-data; name=\"{Quote(nameValue.Key)}\"; filename=\"{Quote(Path.GetFileName(filePath))}\"\r\n" +
                            "Content-Type: application/octet-stream\r\n\r\n");
                        using (var fileStream = File.OpenRead(filePath))
                        {
                            fileStream.CopyTo(requestStream);
                        }
                    }
                    else
                    {
                        WriteText(requestStream,
                            $"Content-Disposition: form-data; name=\"{Quote(nameValue.Key)}\"\r\n\r\n" + nameValue.Value);
                    }
                    WriteText(requestStream, "\r\n");
                }
                WriteText(requestStream, "--" + boundary + "--\r\n");
            }

            try
            {
                return (HttpWebResponse) request.GetResponse();
            }
            catch (WebException e) when (e.Response is HttpWebResponse)
            {
                return (HttpWebResponse) e.Response;
            }
        }

        private static void WriteText(Stream stream, string text)
        {
            var bytes = Encoding.GetBytes(text);
            stream.Write(bytes, 0, bytes.Length);
        }

        private static string Quote(string value)
        {
            return (value ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\r", "").Replace("\n", "");
        }
    }
}
