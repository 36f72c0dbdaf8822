/*
 * Fetches XML and text from HTTP services: GET replies are parsed into a caller-supplied
 * XmlDocument, and POST bodies are sent as text/xml with the reply returned as a string. Both
 * paths pass the credentials fixed at construction through SetCredentials. When a CacheService is
 * set, LoadAndCacheXmlDocument hands the work to it; otherwise it calls GetRemoteXml. BeginQuery
 * is a separate helper for appending query parameters to a URL.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Xml;
using Trace = System.Diagnostics.Trace;

namespace Dorveren.GIS.OGC
{
    public class OgcClient
    {
        /// <summary>
        /// Null means requests use the process's default credentials instead, as set in
        /// SetCredentials.
        /// </summary>
        internal readonly ICredentials Credentials;

        public string BaseUrl
        {
            get;
            private set;
        }
        /// <summary>
        /// Passed unchanged to WebRequest.Timeout, so it is in milliseconds; only GetRemoteXml
        /// applies it.
        /// </summary>
        public int TimeOut
        {
            get;
            private set;
        }

        public string Dialect
        {
            get;
            set;
        }

        public ICacheService CacheService
        {
            get;
            set;
        }

        #region Construction
        public OgcClient(string url, int timeout, ICredentials credentials)
        {
            BaseUrl = url;
            TimeOut = timeout;
            Credentials = credentials;
        }
        #endregion

        #region Utility functions
        /// <remarks>internal for unit tests</remarks>
        internal static void BeginQuery(StringBuilder url, IDictionary<string, string> queries)
        {
            // The upper-cased copy makes key matching case-insensitive. It is taken once, so
            // parameters appended below are not re-checked against each other.
            string urlStr = url.ToString().ToUpper();
            if (urlStr.Contains("?"))
            {
                // A separator is added only after an existing query that does not already end in
                // one: "h/WMS?a=1" gains "&", while "h/WMS?" is left as is.
                if (!urlStr.EndsWith("?") && !urlStr.EndsWith("&"))
                    url.Append("&");
            }
            else
                url.Append("?");

            // With "h/WMS?service=WMS" and the keys SERVICE and REQUEST, only "REQUEST=value&" is
            // appended, leaving a trailing ampersand.
            foreach (var key in queries.Where(key => !urlStr.Contains(key.Key.ToUpper() + "=")))
                url.AppendFormat("{0}={1}&", key.Key, key.Value);
        }

        /// <remarks>internal for unit tests</remarks>
        internal static void SetCredentials(WebRequest request, ICredentials credentials )
        {
            request.UseDefaultCredentials = (null == credentials);
            request.Credentials = credentials;
        }

        public string SendWebRequest(string url, byte[] requestData)
        {
            Trace.WriteLine("POST URL: " + url, "OGC");
            WebRequest request = WebRequest.Create(url);
            SetCredentials(request, this.Credentials);

            // WFS request must be a HTTP Post
            request.Method = "POST";
            request.ContentType = "text/xml";
            request.ContentLength = requestData.Length;

            using (var requestStream = request.GetRequestStream())
            {
                //write the body of request to requestStream
                requestStream.Write(requestData, 0, requestData.Length);
                requestStream.Close();
            }

            using (var response = request.GetResponse())
            {
                using (var responseStream = response.GetResponseStream())
                {
                    using (StreamReader reader = new StreamReader(responseStream))
                    {
                        // The whole body is read into memory, decoded as UTF-8 unless a byte order
                        // mark says otherwise.
                        return reader.ReadToEnd();
                    }
                }
            }
        }

        #endregion

        public void GetRemoteXml(string url, XmlDocument doc)
        {
            Trace.WriteLine("GET URL: " + url, "OGC");

            WebRequest request = WebRequest.Create(url);
            SetCredentials(request, this.Credentials);
            request.Timeout = TimeOut;
            WebResponse capResponse = request.GetResponse();
            using (Stream capStream = capResponse.GetResponseStream())
            {
                // The URL serves as the reader's base URI, and with both resolvers null, no
                // external DTDs or entities are fetched while loading.
                XmlTextReader capReader = new XmlTextReader(url, capStream) { XmlResolver = null };
                doc.XmlResolver = null;
                doc.Load(capReader);
            }
        }

        protected void LoadAndCacheXmlDocument(string url, XmlDocument doc)
        {
            if (null != this.CacheService)
            {
                // The cache service receives this client and the target document and is left to
                // fill doc, so nothing is fetched here.
                CacheService.LoadAndCacheXmlDocument(this, url, doc);
                return;
            }
            GetRemoteXml( url, doc );
        }
    }
}
