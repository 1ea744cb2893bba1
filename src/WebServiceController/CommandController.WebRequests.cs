using System;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace WebServiceController
{
    /// <summary>
    /// The calls to the cloud service. It answers with a Content envelope; a request that fails
    /// (no connection, an HTTP error) gives statusCode -1 and the error's text as message.
    /// </summary>
    public partial class CommandController
    {
        public Task<Content> MakeWebRequestAsync(string url)
        {
            return sendWebRequestAsync(url, client => client.DownloadStringTaskAsync(url));
        }

        public Task<Content> MakeWebPostRequestAsync(string url, string json)
        {
            return sendWebRequestAsync(url, client =>
            {
                client.Headers[HttpRequestHeader.ContentType] = "application/json";
                return client.UploadStringTaskAsync(url, json);
            });
        }

        /// <summary>
        /// The connection test: the same POST, named apart for its caller.
        /// </summary>
        public Task<Content> TestPostRequestAsync(string url, string json)
        {
            return MakeWebPostRequestAsync(url, json);
        }

        private async Task<Content> sendWebRequestAsync(string url, Func<WebClient, Task<string>> send)
        {
            try
            {
                using (WebClient client = new WebClient())
                {
                    client.Encoding = Encoding.UTF8;
                    return new JavaScriptSerializer().Deserialize<Content>(await send(client));
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex.Message + "\r\n url = " + url);
                return new Content { statusCode = -1, message = ex.Message };
            }
        }
    }
}
