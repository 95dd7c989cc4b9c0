/*
 * Builds outgoing HttpWebRequest objects, reads their responses and can record each exchange for
 * later inspection. MakeRequest, MakeWithForm and MakeWithBody all call MakeInternalRequest, which
 * composes the URL, writes any body and registers the request with the current HttpScopeContext.
 * ReadResult then sends the request, converts the reply to the requested type and records the
 * response or error on that same capture. HttpScopeContext keeps a per-thread chain of scopes, and
 * each capture expects its request to be added before its response. HttpCapture keeps request and
 * response details and renders them as JSON.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Collections.Generic;
using Newtonsoft.Json;
using System.Reflection;
using System.Text;
using System.Threading;

namespace Funcoes
{
    public class Http
    {
        /// <summary>
        /// Shared builder behind the three public factories. A body, when present, is already a
        /// string (form text or JSON) and is written to the request stream here, so the returned
        /// request only needs GetResponse to complete.
        /// </summary>
        private static HttpWebRequest MakeInternalRequest(
            string url,
            string path,
            string type,
            object content,
            string contentType,
            Dictionary<string, object> query = null,
            Dictionary<string, string> headers = null
        )
        {
            // Sets the protocol on the process-wide ServicePointManager, so it affects every later
            // connection in the process, not just this request.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

            // A body without a content type is rejected before any URL or connection work is done.
            if (content != null && string.IsNullOrWhiteSpace(contentType))
                throw new Exception("O tipo do contéudo deve ser declarado");

            string queryString = Dic2Query(query);

            // Example: url "base", path "items" and query {a=1, b="x y"} give
            // "base/items?a=1&b=x+y". With an empty or null query no "?" is appended, but a slash
            // is always inserted between url and path.
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create($"{url}/{path}{(!string.IsNullOrWhiteSpace(queryString) ? $"?{queryString}" : string.Empty)}");
            request.Method = type;
            request.Accept = "*/*";
            if (headers?.Count > 0)
                foreach (var item in headers)
                    request.Headers.Add(item.Key, item.Value);

            if (content != null)
            {
                // The capture is registered before the body is written, so its header copy holds
                // Accept and the caller's headers but not Content-Type or Content-Length, which
                // are set below.
                HttpScopeContext.Current()?.Add(request, content.ToString());

                byte[] bytes = System.Text.Encoding.UTF8.GetBytes(content.ToString());

                request.ContentType = contentType;
                // ContentLength is the UTF-8 byte count, not the character count, so non-ASCII
                // text is sized correctly.
                request.ContentLength = bytes.Length;

                using (Stream stream = request.GetRequestStream())
                    stream.Write(bytes, 0, bytes.Length);
            }
            else
            {
                HttpScopeContext.Current()?.Add(request, null);
                // Bodiless requests send an explicit zero length.
                request.ContentLength = 0;
            }

            return request;
        }

        public static HttpWebRequest MakeRequest(
            string url,
            string path,
            string type,
            Dictionary<string, object> query = null,
            Dictionary<string, string> headers = null
        )
        {
            return MakeInternalRequest(url, path, type, null, null, query, headers);
        }

        public static HttpWebRequest MakeWithForm(
            string url,
            string path,
            object value,
            string method = "POST",
            Dictionary<string, object> query = null,
            Dictionary<string, string> headers = null
        )
        {
            // The value can be a dictionary or any object whose public properties become the
            // fields, and it is encoded the same way as the query string.
            return MakeInternalRequest(url, path, method, Dic2Query(value), "application/x-www-form-urlencoded", query, headers);
        }

        public static HttpWebRequest MakeWithBody(
            string url,
            string path,
            object value,
            string method = "POST",
            Dictionary<string, object> query = null,
            Dictionary<string, string> headers = null
        )
        {
            // Strings pass through untouched, so a caller can send prebuilt JSON. Anything else is
            // serialized with default Json.NET settings.
            return MakeInternalRequest(url, path, method, value is string ? value : JsonConvert.SerializeObject(value), "application/json; charset=utf-8", query, headers);
        }

        /// <summary>
        /// Sends the request and turns the reply into T: byte[] gets the raw bytes, string gets the
        /// text, and any other type is deserialized from JSON with the given settings. On an HTTP
        /// error that has a body, direct true rethrows with the body as the message. Otherwise the
        /// body is deserialized as T, and a WebException carrying the body is thrown only if that
        /// fails.
        /// </summary>
        public static T ReadResult<T>(
            HttpWebRequest request,
            bool direct = false,
            JsonSerializerSettings settings = null
        )
        {

            try
            {
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                using (Stream responseStream = response.GetResponseStream())
                {
                    T result;
                    if (typeof(T) == typeof(byte[]))
                    {
                        using (MemoryStream ms = new MemoryStream())
                        {
                            responseStream.CopyTo(ms);
                            result = (T)(object)ms.ToArray();
                        }
                        // Binary bodies are not kept in the capture; only the status is recorded.
                        HttpScopeContext.Current()?.Add(response, null);                        
                    }
                    else
                    {
                        string responseText = new StreamReader(responseStream).ReadToEnd();
                        // The text is recorded before conversion, so the capture holds the raw
                        // reply even if deserialization below throws.
                        HttpScopeContext.Current()?.Add(response, responseText);

                        if (typeof(T) == typeof(string))
                            result = (T)(object)responseText;
                        else
                            result = JsonConvert.DeserializeObject<T>(responseText, settings);
                    }

                    return result;
                }
            }
            catch (WebException webEx)
            {
                if (webEx.Response != null)
                {
                    string errorResponse = new StreamReader(webEx.Response.GetResponseStream()).ReadToEnd();
                    // The error response and the original exception are both recorded on the
                    // current capture before any rethrow.
                    HttpScopeContext.Current()?.Add(webEx.Response as HttpWebResponse, errorResponse, webEx);

                    if (direct)
                        throw new WebException(errorResponse, webEx, webEx.Status, webEx.Response);

                    try
                    {
                        return JsonConvert.DeserializeObject<T>(errorResponse, settings);
                    }
                    catch (Exception)
                    {
                        throw new WebException(errorResponse, webEx, webEx.Status, webEx.Response);
                    }
                }
                else
                {
                    // Without a response, the capture gets status 0 and only the exception.
                    HttpScopeContext.Current()?.Add((HttpWebResponse)null, null, webEx);
                    throw webEx;
                }
            }
        }

        /// <summary>
        /// Turns a dictionary, or an object's public properties, into URL-encoded key=value pairs
        /// joined with "&amp;", and turns null into an empty string. Entries rejected by
        /// FilterValueQuery are left out, for example {a=null, b=" ", c=5} becomes "c=5".
        /// </summary>
        private static string Dic2Query(object obj, bool ignoreDefaults = true)
        {
            if (obj == null)
                return string.Empty;

            if (obj is Dictionary<string, object> dic)
                return dic.Count > 0
                    ? string.Join(
                        "&",                       
                        dic
                            .ToList()
                            .Where(entry => !ignoreDefaults || FilterValueQuery(entry.Value))
                            .Select(x => WebUtility.UrlEncode(x.Key) + "=" + WebUtility.UrlEncode(Convert.ToString(x.Value)))
                    )
                    : string.Empty;

            // Objects that are not dictionaries are flattened by reflection into a dictionary and
            // passed back through the dictionary branch.
            Dictionary<string, object> auxDic = new Dictionary<string, object>();

            PropertyInfo[] props = obj.GetType().GetProperties();
            foreach (var prop in props)
                auxDic[prop.Name] = prop.GetValue(obj);

            return Dic2Query(auxDic, true);
        }

        /// <summary>
        /// Returns false for null and for empty or whitespace-only strings, so those entries are
        /// skipped.
        /// </summary>
        private static bool FilterValueQuery(object value)
        {
            if (value == null)
                return false;
            if (value is string && string.IsNullOrWhiteSpace(value as string))
                return false;
            if (value.GetType().IsValueType && value == Activator.CreateInstance(value.GetType()))
                return false;

            return true;
        }
    }

    /// <summary>
    /// Per-thread scope that collects an HttpCapture for each request built while it is current.
    /// Creating one makes it current and remembers the previous one. Dispose completes the last
    /// capture and restores the previous scope, so scopes nest and must be disposed in reverse
    /// order on the thread that created them.
    /// </summary>
    public class HttpScopeContext : IDisposable
    {
        /// <summary>
        /// Because this is ThreadLocal, a request built on another thread is not captured by this
        /// scope.
        /// </summary>
        private static readonly ThreadLocal<HttpScopeContext> CurrentContext = new ThreadLocal<HttpScopeContext>();
        public static HttpScopeContext Current() => CurrentContext.Value;

        private readonly HttpScopeContext Parent;

        public readonly List<HttpCapture> Captures = new List<HttpCapture>();
        public HttpScopeContext()
        {
            Parent = CurrentContext.Value;
            CurrentContext.Value = this;
        }

        public void Add(HttpWebRequest request, string requestBody)
        {
            Captures.Add(
                new HttpCapture()
                {
                    Request = request,
                    RequestBody = requestBody
                }
            );
        }

        public void Add(HttpWebResponse response, string responseBody)
        {
            Add(response, responseBody, null);
        }

        /// <summary>
        /// Fills in the most recent capture, so requests and responses must alternate. Throws if no
        /// capture exists or if the last one already has a status description.
        /// </summary>
        public void Add(HttpWebResponse response, string responseBody, WebException exception)
        {
            HttpCapture current = Captures.LastOrDefault();
            if (current == null)
                throw new ArgumentException("Não foi possível identificar a ultima requisição");

            if (!string.IsNullOrWhiteSpace(current.StatusDescription))
                throw new ArgumentException("A requisição do ultimo request já foi realizado");

            current.Response = response;
            current.ResponseBody = responseBody;
            current.Exception = exception;
        }

        /// <summary>
        /// When the last capture has no status and no exception, this reads Response, whose getter
        /// calls GetResponse on the stored request. A request that was built but never read is
        /// therefore completed here and its status recorded. Failures are stored on the capture
        /// rather than thrown.
        /// </summary>
        public void Finish()
        {
            HttpCapture current = Captures.LastOrDefault();
            if (current == null || current.StatusCode != 0 || current.Exception != null)
                return;

            try
            {
                current.Response = current.Response;
            }
            catch (WebException webEx)
            {
                if (webEx.Response != null)
                {
                    if (webEx.Response is HttpWebResponse res)
                        current.Response = res;
                }

                current.Exception = webEx;
            }
            catch (Exception ex)
            {
                // Non-web failures are wrapped so they fit the WebException-typed property.
                current.Exception = new WebException("Não foi possível completar a requisição", ex);
            }
        }

        public void Dispose()
        {
            Finish();
            CurrentContext.Value = Parent;
        }
    }

    /// <summary>
    /// Holds one exchange. Request fields are copied when Request is set and the response status
    /// when Response is set, while bodies and the exception are assigned by HttpScopeContext.
    /// </summary>
    public class HttpCapture
    {
        internal HttpWebRequest _request;
        public string Url { get; set; }
        public string Method { get; set; }
        public Dictionary<string, string> Headers { get; set; }
        public string RequestBody { get; set; }

        public HttpWebRequest Request
        {
            set
            {
                this.Url = value.RequestUri.ToString();
                this.Method = value.Method;
                // Headers are copied at this moment; headers added to the request afterwards do
                // not appear here.
                this.Headers = value.Headers.AllKeys.ToDictionary(k => k, k => value.Headers[k]);
                _request = value;
            }
        }
        
        public HttpWebResponse Response
        {
            // Reading this property calls GetResponse on the stored request rather than returning
            // a stored value.
            get => _request.GetResponse() as HttpWebResponse;
            set
            {
                // A null response gives StatusCode 0 and a null description, which Finish and Add
                // read as no response recorded yet.
                this.StatusCode = value != null ? (int)value.StatusCode : 0;
                this.StatusDescription = value != null ? value.StatusDescription : null;
            }
        }
        public int StatusCode { get; set; }
        public string StatusDescription { get; set; }
        public string ResponseBody { get; set; }

        public WebException Exception { get; set; }

        public string GerarJsonRequisicao()
        {
            return JsonConvert.SerializeObject(new
            {
                Method,
                Url,
                Headers,
                Body = RequestBody
            });
        }

        public string GerarJsonResposta()
        {
            // Exception details are reduced to plain fields so the result serializes without the
            // exception object graph.
            return JsonConvert.SerializeObject(new
            {
                StatusCode,
                StatusDescription,
                Body = ResponseBody,
                Exception = this.Exception != null ? new
                {
                    Message = this.Exception.Message,
                    Type = this.Exception.GetType().FullName,
                    StackTrace = this.Exception.StackTrace,
                    InnerException = this.Exception.InnerException?.Message
                } : null
            });
        }
    }
}
