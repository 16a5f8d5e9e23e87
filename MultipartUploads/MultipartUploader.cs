/*
 * Builds a multipart/form-data POST body in memory and sends it with HttpWebRequest. UploadFile
 * and UploadBytes each wrap one UploadSpec and pass it through PostMultipart, which calls
 * SendMultipartRequest with no plain fields. SendMultipartRequest writes each field part, then
 * each file part, then the closing boundary, and sends the buffered body.
 */
using System;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using EnterpriseDT.Net.Ftp.Http;

namespace MultipartUploads
{
    /// <summary>
    /// Only static helpers are exposed, so the private constructor keeps callers from creating
    /// instances.
    /// </summary>
    internal sealed class MultipartUploader
    {
        // Disallow instantiation
        private MultipartUploader()
        {
        }

        public static HttpWebResponse UploadFile(string pathname, Uri url, string name, CookieContainer cookies,
            ICredentials credentials)
        {
            // This UploadSpec constructor reads the whole file into memory and uses only the
            // file-name part of the path as the upload filename.
            return PostMultipart(url, cookies, credentials, new UploadSpec(pathname, name));
        }

        public static HttpWebResponse UploadBytes(byte[] contents, string fileName, Uri url, string name,
            CookieContainer cookies, ICredentials credentials)
        {
            return PostMultipart(url, cookies, credentials, new UploadSpec(contents, fileName, name));
        }

        public static HttpWebResponse PostMultipart(Uri url, CookieContainer cookies, ICredentials credentials,
            params UploadSpec[] objects)
        {
            return SendMultipartRequest(url, null, cookies, credentials, objects);
        }

        public static HttpWebResponse SendMultipartRequest(Uri url, StringDictionary fields, CookieContainer cookies,
            ICredentials credentials, params UploadSpec[] objects)
        {
            HttpWebRequest httpRequest = WebRequest.Create(url) as HttpWebRequest;
            if (cookies != null)
                httpRequest.CookieContainer = cookies;
            if (credentials != null)
                httpRequest.Credentials = credentials;
            // A GUID without hyphens gives a 32-character hex boundary that is unlikely to occur
            // inside the uploaded bytes.
            string boundary = System.Guid.NewGuid().ToString().Replace("-", "");
            httpRequest.ContentType = "multipart/form-data; boundary=" + boundary;
            httpRequest.Method = WebRequestMethods.Http.Post;
            MemoryStream ms = new MemoryStream();
            string newline = "\r\n";
            StreamWriter sw = new StreamWriter(ms);
            // regular fields
            if (fields != null)
            {
                foreach (System.Collections.DictionaryEntry entry in fields)
                {
                    sw.Write("--" + boundary + newline);
                    // The {1} placeholder appears twice, which puts the blank line between the
                    // part header and its value.
                    sw.Write("Content-Disposition: form-data; name=\"{0}\"{1}{1}{2}{1}", entry.Key, newline,
                        entry.Value);
                }
            }

            // files
            foreach (UploadSpec spec in objects)
            {
                sw.Write("--" + boundary + newline);
                sw.Write("Content-Disposition: form-data; name=\"{0}\"; filename=\"{1}\"{2}", spec.FieldName,
                    spec.FileName, newline);
                sw.Write("Content-Type: application/octet-stream" + newline + newline);
                // The writer is flushed first because the contents go straight into the
                // MemoryStream. Otherwise buffered header text would land after the file bytes.
                sw.Flush();
                ms.Write(spec.Contents, 0, spec.Contents.Length);
                sw.Write(newline);
            }
            // close
            sw.Write("--{0}--{1}", boundary, newline);
            sw.Flush();
            // The body is fully buffered, so its exact length is known before the request stream
            // is opened.
            httpRequest.ContentLength = ms.Length;
            // write
            using (Stream rs = httpRequest.GetRequestStream())
            {
                ms.WriteTo(rs);
            }

            ms.Close();
            return httpRequest.GetResponse() as HttpWebResponse;
        }
    }
}
