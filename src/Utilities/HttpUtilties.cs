/*
 * Wraps one lazily created, process-wide HttpClient behind static GET and POST helpers. Every
 * public method funnels into GetResponseAsync or PostResponseAsync, which merge query parameters
 * into the URL, add headers, send the request and throw CustomHttpException for any non-success
 * status. The string, byte-array, stream and typed variants differ only in how they read the body
 * of a successful response. The typed variants expect a body shaped as a code, msg, requestId and
 * data envelope and parse it through JsonUtilities. No instance state exists, and disposing an
 * instance leaves the shared client open.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web;

namespace PriteDor.Extension.Utilities
{
    /// <summary>
    /// The JsonProperty attributes bind the lowercase wire names, and T gives the type of the
    /// payload under "data". T is limited to reference types, so an absent or null data field
    /// leaves Data null.
    /// </summary>
    public class JsonResponse<T> where T : class
    {
        [Newtonsoft.Json.JsonProperty("code")]
        public int Code { get; set; }

        [Newtonsoft.Json.JsonProperty("msg")]
        public string Msg { get; set; }

        [Newtonsoft.Json.JsonProperty("requestId")]
        public string RequestId { get; set; }

        /// <summary>
        /// Code and Msg come from the body and are independent of the HTTP status, which has
        /// already been required to be a success by the time this is parsed.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("data")]
        public T Data { get; set; }
    }
    /// <summary>
    /// Carries the numeric HTTP status and reason phrase of a failed response. No message is passed
    /// to the base Exception, so its Message is the framework default and callers should read Code
    /// and ReasonPhrase.
    /// </summary>
    public class CustomHttpException : Exception
    {
        public int Code { get; private set; }
        public string ReasonPhrase { get; private set; }

        public CustomHttpException(int code, string reasonPhrase)
        {
            Code = code;
            ReasonPhrase = reasonPhrase;
        }
    }
    /// <summary>
    /// HTTP请求工具类
    /// </summary>
    public class HttpUtilties : IDisposable
    {
        /// <summary>
        /// HttpClient单例实例
        /// </summary>
        private static readonly Lazy<HttpClient> Client = new Lazy<HttpClient>(() => new HttpClient());

        /// <summary>
        /// 发送HTTP GET请求并返回响应结果
        /// </summary>
        /// <param name="url">请求URL</param>
        /// <param name="queryParameters">查询参数</param>
        /// <param name="headers">请求头</param>
        /// <param name="cancellationToken">取消令牌</param>
        /// <returns>响应结果</returns>
        public static async Task<HttpResponseMessage> GetResponseAsync(string url, Dictionary<string, string> queryParameters = null, Dictionary<string, string> headers = null, CancellationToken cancellationToken = default)
        {
            // Lazy<T> built from a factory alone is thread-safe, so concurrent first calls still
            // create only one HttpClient.
            var client = Client.Value;
            if (client == null)
            {
                return null;
            }

            // url is passed by ref and rewritten in place to include the merged query parameters.
            var request = CreateGetRequest(ref url,queryParameters, headers);

            // SendAsync without a completion option buffers the whole body before returning. A
            // cancelled token ends the call with an OperationCanceledException rather than a null
            // result.
            var response = await client.SendAsync(request, cancellationToken);
            if (response.IsSuccessStatusCode)
            {
                return response;
            }
            // For example, a 404 response with the reason "Not Found" throws with Code 404 and
            // that phrase. No response object reaches the caller on this path.
            throw new CustomHttpException((int)response.StatusCode, response.ReasonPhrase);
        }

        /// <summary>
        /// 发送HTTP GET请求并返回字符串结果
        /// </summary>
        /// <param name="url">请求URL</param>
        /// <param name="queryParameters">查询参数</param>
        /// <param name="headers">请求头</param>
        /// <param name="cancellationToken">取消令牌</param>
        /// <returns>字符串结果</returns>
        public static async Task<string> GetAsync(string url, Dictionary<string, string> queryParameters = null, Dictionary<string, string> headers = null, CancellationToken cancellationToken = default)
        {
            var response = await GetResponseAsync(url, queryParameters, headers, cancellationToken);
            // ReadAsStringAsync decodes with the charset from the Content-Type header when one is
            // given.
            return await response.Content.ReadAsStringAsync();
        }

        /// <summary>
        /// 发送HTTP GET请求并返回强类型结果
        /// </summary>
        /// <typeparam name="T">返回类型</typeparam>
        /// <param name="url">请求URL</param>
        /// <param name="queryParameters">查询参数</param>
        /// <param name="headers">请求头</param>
        /// <param name="cancellationToken">取消令牌</param>
        /// <returns>强类型结果</returns>
        public static async Task<JsonResponse<T>> GetAsync<T>(string url, Dictionary<string, string> queryParameters = null, Dictionary<string, string> headers = null, CancellationToken cancellationToken = default) where T : class
        {
            var result = await GetAsync(url, queryParameters, headers, cancellationToken);
            // JsonUtilities returns null on malformed JSON, so a null result can mean either an
            // unparseable body or a literal null body.
            return JsonUtilities.DeserializeObject<JsonResponse<T>>(result);
        }

        /// <summary>
        /// 发送HTTP GET请求并返回字节数组结果
        /// </summary>
        /// <param name="url">请求URL</param>
        /// <param name="queryParameters">查询参数</param>
        /// <param name="headers">请求头</param>
        /// <param name="cancellationToken">取消令牌</param>
        /// <returns>字节数组结果</returns>
        public static async Task<byte[]> GetByteArrayAsync(string url, Dictionary<string, string> queryParameters = null, Dictionary<string, string> headers = null, CancellationToken cancellationToken = default)
        {
            var response = await GetResponseAsync(url, queryParameters, headers, cancellationToken);
            // Runs only after the status check, so the bytes are always from a successful
            // response.
            return await response.Content.ReadAsByteArrayAsync();
        }

        /// <summary>
        /// 发送HTTP GET请求并返回流结果
        /// </summary>
        /// <param name="url">请求URL</param>
        /// <param name="queryParameters">查询参数</param>
        /// <param name="headers">请求头</param>
        /// <param name="cancellationToken">取消令牌</param>
        /// <returns>流结果</returns>
        public static async Task<System.IO.Stream> GetStreamAsync(string url, Dictionary<string, string> queryParameters = null, Dictionary<string, string> headers = null, CancellationToken cancellationToken = default)
        {
            var response = await GetResponseAsync(url, queryParameters, headers, cancellationToken);
            // The body was already buffered by SendAsync, so this stream reads from memory rather
            // than the network.
            return await response.Content.ReadAsStreamAsync();
        }

        /// <summary>
        /// 发送HTTP POST请求并返回响应结果
        /// </summary>
        /// <param name="url">请求URL</param>
        /// <param name="content">请求内容</param>
        /// <param name="queryParameters">查询参数</param>
        /// <param name="headers">请求头</param>
        /// <param name="cancellationToken">取消令牌</param>
        /// <returns>响应结果</returns>
        public static async Task<HttpResponseMessage> PostResponseAsync(string url, string content, Dictionary<string, string> queryParameters = null, Dictionary<string, string> headers = null, CancellationToken cancellationToken = default)
        {
            var client = Client.Value;
            if (client == null)
            {
                return null;
            }

            // Same in-place URL rewrite as the GET path, plus an optional JSON body.
            var request = CreatePostRequest(ref url,content, queryParameters, headers);
            var response = await client.SendAsync(request, cancellationToken);
            if (response.IsSuccessStatusCode)
            {
                return response;
            }
             // Mirrors the GET path: any non-success status becomes a CustomHttpException carrying
             // the status and reason phrase.
             throw new CustomHttpException((int)response.StatusCode, response.ReasonPhrase);
        }

        /// <summary>
        /// 发送HTTP POST请求并返回字符串结果
        /// </summary>
        /// <param name="url">请求URL</param>
        /// <param name="content">请求内容</param>
        /// <param name="queryParameters">查询参数</param>
        /// <param name="headers">请求头</param>
        /// <param name="cancellationToken">取消令牌</param>
        /// <returns>字符串结果</returns>
        public static async Task<string> PostAsync(string url, string content, Dictionary<string, string> queryParameters = null, Dictionary<string, string> headers = null, CancellationToken cancellationToken = default)
        {
            var response = await PostResponseAsync(url, content, queryParameters, headers, cancellationToken);
            // Same decoding as the GET string variant, driven by the response's Content-Type
            // charset.
            return await response.Content.ReadAsStringAsync();
        }

        /// <summary>
        /// 发送HTTP POST请求并返回强类型结果
        /// </summary>
        /// <typeparam name="T">返回类型</typeparam>
        /// <param name="url">请求URL</param>
        /// <param name="content">请求内容</param>
        /// <param name="queryParameters">查询参数</param>
        /// <param name="headers">请求头</param>
        /// <param name="cancellationToken">取消令牌</param>
        /// <returns>强类型结果</returns>
        public static async Task<JsonResponse<T>> PostAsync<T>(string url, string content, Dictionary<string, string> queryParameters = null, Dictionary<string, string> headers = null, CancellationToken cancellationToken = default) where T : class
        {
            var result = await PostAsync(url, content, queryParameters, headers, cancellationToken);
            // As with GET, a malformed response body yields null instead of an exception.
            return JsonUtilities.DeserializeObject<JsonResponse<T>>(result);
        }

        /// <summary>
        /// 发送HTTP POST请求并返回字节数组结果
        /// </summary>
        /// <param name="url">请求URL</param>
        /// <param name="content">请求内容</param>
        /// <param name="queryParameters">查询参数</param>
        /// <param name="headers">请求头</param>
        /// <param name="cancellationToken">取消令牌</param>
        /// <returns>字节数组结果</returns>
        public static async Task<byte[]> PostByteArrayAsync(string url, string content, Dictionary<string, string> queryParameters = null, Dictionary<string, string> headers = null, CancellationToken cancellationToken = default)
        {
            var response = await PostResponseAsync(url, content, queryParameters, headers, cancellationToken);
            // Reached only after PostResponseAsync has confirmed a success status.
            return await response.Content.ReadAsByteArrayAsync();
        }

        /// <summary>
        /// 发送HTTP POST请求并返回流结果
        /// </summary>
        /// <param name="url">请求URL</param>
        /// <param name="content">请求内容</param>
        /// <param name="queryParameters">查询参数</param>
        /// <param name="headers">请求头</param>
        /// <param name="cancellationToken">取消令牌</param>
        /// <returns>流结果</returns>
        public static async Task<System.IO.Stream> PostStreamAsync(string url, string content, Dictionary<string, string> queryParameters = null, Dictionary<string, string> headers = null, CancellationToken cancellationToken = default)
        {
            var response = await PostResponseAsync(url, content, queryParameters, headers, cancellationToken);
            // The stream reads the buffered body, so the network transfer is already complete when
            // it is returned.
            return await response.Content.ReadAsStreamAsync();
        }

        /// <summary>
        /// 创建GET请求
        /// </summary>
        /// <param name="url">URL</param>
        /// <param name="queryParameters">查询参数</param>
        /// <param name="headers">请求头</param>
        /// <returns>HTTP请求消息</returns>
        private static HttpRequestMessage CreateGetRequest(ref string url, Dictionary<string, string> queryParameters, Dictionary<string, string> headers)
        {
            // The merge happens before the request is built, so the request URI already carries
            // the final query string.
            url = AppendQueryParameters(url, queryParameters);
            var request = new HttpRequestMessage(HttpMethod.Get, url);

            if (headers != null && headers.Count > 0)
            {
                foreach (var header in headers)
                {
                    // Headers.Add validates names and throws InvalidOperationException for content
                    // headers such as Content-Type, so only request-level headers belong in this
                    // dictionary.
                    request.Headers.Add(header.Key, header.Value);
                }
            }

            return request;
        }

        /// <summary>
        /// 创建POST请求
        /// </summary>
        /// <param name="url">URL</param>
        /// <param name="content">请求内容</param>
        /// <param name="queryParameters">查询参数</param>
        /// <param name="headers">请求头</param>
        /// <returns>HTTP请求消息</returns>
        private static HttpRequestMessage CreatePostRequest(ref string url, string content, Dictionary<string, string> queryParameters, Dictionary<string, string> headers)
        {
            url = AppendQueryParameters(url, queryParameters);
            // Null, empty or whitespace-only content sends the POST with no body. Otherwise the
            // body is UTF-8 with Content-Type "application/json; charset=utf-8".
            var httpContent = !string.IsNullOrWhiteSpace(content)? new StringContent(content, Encoding.UTF8, "application/json"): null;
            var request = new HttpRequestMessage(HttpMethod.Post, url)
            {
                Content = httpContent
            };

            if (headers != null && headers.Count > 0)
            {
                foreach (var header in headers)
                {
                    // Content-Type is already set by the StringContent above. Passing it here as a
                    // request header would make Add throw.
                    request.Headers.Add(header.Key, header.Value);
                }
            }

            return request;
        }

        /// <summary>
        /// 追加查询参数到URL
        /// </summary>
        /// <param name="url">原始URL</param>
        /// <param name="queryParameters">查询参数</param>
        /// <returns>包含查询参数的URL</returns>
        private static string AppendQueryParameters(string url, Dictionary<string, string> queryParameters)
        {
            if (queryParameters == null || queryParameters.Count == 0)
            {
                // With nothing to merge, the string is returned exactly as given, so UriBuilder's
                // parsing and normalization apply only when parameters exist.
                return url;
            }

            var uriBuilder = new UriBuilder(url);
            var query = HttpUtility.ParseQueryString(uriBuilder.Query);

            foreach (var parameter in queryParameters)
            {
                query[parameter.Key] = parameter.Value;
            }

            uriBuilder.Query = query.ToString();
            return uriBuilder.ToString();
        }

        /// <summary>
        /// 释放实例；共享的HttpClient不随实例释放
        /// </summary>
        public void Dispose()
        {
            // The client is static and shared by all callers, so an instance leaves it open; it
            // lives as long as the process.
        }
    }
}
