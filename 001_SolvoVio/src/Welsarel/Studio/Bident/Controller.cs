/*
 * Talks to a controller over HTTP or HTTPS through one HttpClient per instance, with a fixed base
 * address, optional credentials and a nine-second timeout. Uploads send the file as a single
 * multipart part. Reads, puts, posts and deletes come in three kinds. Some return bytes and throw
 * on an error status. Others return the body length or the negated status and store the body in
 * getResult. Blocking wrappers run the second kind on a task and wait. Callers of the second kind
 * read getResult, and for GET, POST and DELETE also isJsonResult, right after the call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;

namespace Welsarel.Studio.Bident
{
    public class Controller
    {

        /// <summary>
        /// The host and port are used only to build the base address in the constructor.
        /// </summary>
        private string rapi_host;            // 控制器IP
        private int rapi_port;               // 控制器連接埠
        private HttpClient httpClient;       // 與控制器連線的HttpClient

        /// <summary>
        /// 建立與控制器連線的HttpClient
        /// </summary>
        /// <param name="host">控制器IP</param>
        /// <param name="port">控制器連接埠，80使用http，其他使用https</param>
        /// <param name="user">帳號</param>
        /// <param name="pass">密碼</param>
        public Controller(string host, int port = 80, string user = null, string pass = null)
        {
            rapi_host = host;
            rapi_port = port;
            string scheme = port == 80 ? "http" : "https";
            NetworkCredential credential = null;
            // Credentials are set only when both user and pass are non-null; otherwise the handler
            // gets none.
            if (user != null && pass != null)
                credential = new NetworkCredential(user, pass);
            HttpClientHandler handler = new HttpClientHandler() { Credentials = credential };
            // With Manual, the handler sends only client certificates that are added to it, and
            // none are added here.
            handler.ClientCertificateOptions = ClientCertificateOption.Manual;
            httpClient = new HttpClient(handler);
            // Every request path below is resolved against this base, so /script/status and
            // upload/eni.cgi both land under the host root.
            httpClient.BaseAddress = new Uri(string.Format("{0}://{1}:{2}", scheme, rapi_host, rapi_port));
            // The timeout applies to every request; when it expires HttpClient throws
            // TaskCanceledException, which the methods below rethrow.
            httpClient.Timeout = TimeSpan.FromMilliseconds(9000);
        }

        public enum UploadType
        {
            DATA,
            ENI,
            SCRIPT,
            SYMBOL
        };
        private string upload_type(UploadType type)
        {
            // DATA and any value not listed below map to data.
            string type_str = "data";

            switch (type)
            {
                case UploadType.ENI:
                    type_str = "eni";
                    break;

                case UploadType.SCRIPT:
                    type_str = "script";
                    break;

                case UploadType.SYMBOL:
                    type_str = "symbol";
                    break;
            }

            return type_str;
        }


        #region Upload
        // multipart/form-data的邊界
        private const string rapi_boundary = "bident";
        /// <summary>
        /// 傳送檔案
        /// </summary>
        /// <param name="fdata">檔案內容</param>
        /// <param name="fname">檔案名</param>
        /// <param name="path">Rapi路徑</param>
        /// <param name="put">使用PUT，否則使用POST</param>
        /// <param name="mime">檔案MIME類型</param>
        /// <returns></returns>
        private string Upload(byte[] fdata, string fname, string path, bool put=false, string mime = "application/octet-stream")
        {
            try
            {
                // 先建立一個新的ByteArrayContent，之後要塞進Httppost要求訊息內容
                ByteArrayContent fileContent = new ByteArrayContent(fdata);
                // 為該新的ByteArrayContent訊息內容設定標頭欄位
                ContentDispositionHeaderValue cd = new ContentDispositionHeaderValue("attachment");
                // The part header becomes attachment with name file and the file name in quotes,
                // so the local name is what the controller sees.
                cd.Parameters.Add(new NameValueHeaderValue("name", "file"));
                cd.Parameters.Add(new NameValueHeaderValue("filename", "\"" + fname + "\""));
                fileContent.Headers.ContentDisposition = cd;
                fileContent.Headers.Add("Content-Type", mime);
                
                // 建立新的multipart訊息內容，它的邊界是自己指定的
                string boundary = string.Format("----{0}-{1:N}", rapi_boundary, Guid.NewGuid());
                // The boundary is four dashes, then bident, a dash and the Guid as 32 hex digits
                // without dashes, so each upload uses a fresh boundary.
                MultipartFormDataContent content = new MultipartFormDataContent(boundary);
                // 把檔案訊息內容塞進去multipart訊息內容裡
                content.Add(fileContent);
                // 建立要送出去的POST要求訊息
                HttpRequestMessage request = new HttpRequestMessage(put ? HttpMethod.Put : HttpMethod.Post, path);
                // 不使用Expect標頭
                request.Headers.ExpectContinue = false;
                // 把要POST出去的訊息內容塞進Httppost要求訊息裡
                request.Content = content;
                // 送出要求並等待回應
                var t = httpClient.SendAsync(request, HttpCompletionOption.ResponseContentRead, CancellationToken.None);
                // Result blocks the calling thread for the whole exchange, and transport failures
                // come out wrapped in AggregateException.
                var res = t.Result;
                if (!res.IsSuccessStatusCode)
                {
                    // A non-success status becomes an exception whose message holds the code and
                    // reason, for example <404> Not Found.
                    throw new HttpRequestException(string.Format("<{0}> {1}", (int)res.StatusCode, res.ReasonPhrase));
                }

                if (res.Content != null)
                {
                    var tt = res.Content.ReadAsStringAsync();
                    var strRes = tt.Result;
                    return strRes;
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }

            // The empty string is returned only when the response carries no content.
            return "";
        }

        /// <summary>
        /// 上傳檔案至控制器的/files
        /// </summary>
        /// <param name="fname"></param>
        /// <param name="dst_path"></param>
        /// <returns></returns>
        public string UploadFile(string fname, string dst_path = null)
        {
            // The whole local file is read into memory before the request starts.
            FileInfo fi = new FileInfo(fname);
            byte[] fdata = System.IO.File.ReadAllBytes(fi.FullName);

            // A null dst_path gives /files/prog.bin for a local prog.bin; sub/x.bin and /sub/x.bin
            // both give /files/sub/x.bin. The multipart file name stays the local name either way.
            string path = "/files";
            if (dst_path == null)
                path += ("/" + fi.Name);
            else
            {
                if (dst_path.StartsWith("/"))
                    path += dst_path;
                else
                    path += ("/" + dst_path);
            }

            // This path is sent with PUT; the two Upload overloads below use POST.
            return this.Upload(fdata, fi.Name, path, true);
        }

        /// <summary>
    /// 將檔案上傳至控制器。上傳方式為Script或Data。
    /// </summary>
    /// <param name="fname"></param>
    /// <param name="mode"></param>
    /// <returns></returns>
        public string Upload(string fname, string mode)
        {
            FileInfo fi = new FileInfo(fname);
            byte[] fdata = System.IO.File.ReadAllBytes(fi.FullName);

            // 控制器上傳api
            string path = string.Format("/files?mode={0}", mode);

            // The mode text goes into the query string as given, so script gives
            // /files?mode=script.
            return this.Upload(fdata, fi.Name, path, false);
        }

        /// <summary>
        /// 將檔案上傳至控制器。上傳方式為Script、Data、Symbol、ENI。
        /// </summary>
        /// <param name="fname"></param>
        /// <param name="type"></param>
        /// <returns></returns>
        public string Upload(string fname, UploadType type)
        {
            FileInfo fi = new FileInfo(fname);
            byte[] fdata = System.IO.File.ReadAllBytes(fi.FullName);

            // 控制器上傳api
            string path = string.Format("upload/{0}.cgi", upload_type(type));

            // ENI, for example, posts to upload/eni.cgi, a path relative to the base address.
            return this.Upload(fdata, fi.Name, path, false);
        }
        #endregion

        #region Read
        /// <summary>
        /// 讀控制器端的Result資料
        /// </summary>
        public byte[] getResult { get; set; }

        /// <summary>
        /// 儲存結果判斷是否為json格式
        /// </summary>
        public bool isJsonResult { get; set; }

        /// <summary>
        /// Unlike GetAsync, this returns the body itself, throws on an error status and leaves
        /// getResult and isJsonResult unchanged.
        /// </summary>
        public async Task<byte[]> GetAsyncTS(string rapi_path)
        {
            try
            {
                HttpResponseMessage response = await httpClient.GetAsync(rapi_path);
                if (!response.IsSuccessStatusCode)
                {
                    throw new HttpRequestException(string.Format("<{0}> {1}", (int)response.StatusCode, response.ReasonPhrase));
                }

                byte[] data = await response.Content.ReadAsByteArrayAsync();

                return data;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// GET方法來存取/script,/system和/file下的靜態資料
        /// </summary>
        /// <param name="rapi_path"></param>
        /// <returns></returns>
        public async Task<int> GetAsync(string rapi_path)
        {
            try
            {
                HttpResponseMessage response = await httpClient.GetAsync(rapi_path);
                if (!response.IsSuccessStatusCode)
                {
                    // A failure returns the negated status, so 404 gives -404. Success returns the
                    // body length, so 0 means an empty body. After a failure, getResult and
                    // isJsonResult keep the values from the previous call.
                    return -(int)response.StatusCode;
                }
                
                getResult = await response.Content.ReadAsByteArrayAsync();
                var ct = response.Content.Headers.ContentType;
                // Only an exact application/json header counts; application/json; charset=utf-8
                // prints with its parameter and gives false.
                isJsonResult = (ct != null) ? ct.ToString() == "application/json" : false;
                
                return getResult.Length;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        public int Get(string rapi_path)
        {
            // The async call runs inside a task started on the current scheduler, normally the
            // thread pool, and Result blocks the caller until it finishes; exceptions come out
            // wrapped in AggregateException. Put, Post and Delete below work the same way.
            Task<int> task = new Task<int>(() => {
                return GetAsync(rapi_path).GetAwaiter().GetResult();
            });

            task.Start();
            return task.Result;
        }
        #endregion

        #region File Operation
        // 讀取控制器上的檔案，回傳byte
        public async Task<byte[]> GetFile(string file_path = null)
        {
            // A null file_path reads /files itself; a.json and /a.json both read /files/a.json.
            string path = "/files";
            if (file_path != null)
            {
                if (!file_path.StartsWith("/"))
                    path += "/";
                path += file_path;
            }

            // GetAsyncTS is used, so an error status throws instead of returning a negative
            // number.
            return await GetAsyncTS(path);
        }

        /// <summary>
        /// PUT方法來寫入控制器系統
        /// 這邊是PUT字串
        /// </summary>
        /// <param name="rapi_path"></param>
        /// <param name="pairs"></param>
        /// <returns></returns>
        public async Task<int> PutAsync(string rapi_path, Dictionary<string, string> pairs)
        {
            try
            {
                // Pairs are joined as key=value with & in the dictionary's enumeration order, with
                // keys and values as given and not encoded. For example, a:1 and b:2 give a=1&b=2,
                // and an empty dictionary gives an empty body.
                string qstr = "";
                foreach (KeyValuePair<string, string> entry in pairs)
                {
                    if (qstr != "")
                    {
                        qstr += "&";
                    }
                    qstr += entry.Key+ "=" + entry.Value;
                }
                
                HttpContent content = new StringContent(qstr);
                content.Headers.ContentType = new MediaTypeHeaderValue("application/x-www-form-urlencoded");

                // Make the request 
                HttpResponseMessage response = httpClient.PutAsync(rapi_path, content).Result;

                // The PUT above was waited on with Result, so this method blocks until the
                // response arrives. A failed status returns its negation, as in GetAsync.
                if (!response.IsSuccessStatusCode)
                {
                    return -(int)response.StatusCode;
                }

                // A PUT stores the body but does not update isJsonResult.
                getResult = await response.Content.ReadAsByteArrayAsync();
                return getResult.Length;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        public int Put(string rapi_path, Dictionary<string, string> pairs)
        {
            Task<int> task = new Task<int>(() => {
                return PutAsync(rapi_path, pairs).GetAwaiter().GetResult();
            });

            task.Start();
            return task.Result;
        }

        /// <summary>
        /// Sends raw bytes as application/octet-stream. Like GetAsyncTS, it returns the response
        /// body, throws on an error status and leaves getResult unchanged.
        /// </summary>
        public async Task<byte[]> PutAsyncTS(string rapi_path, byte[] data)
        {
            try
            {              
                // 用一個byte[]去做初始化
                HttpContent content = new ByteArrayContent(data);
                content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");

                // Make the request 
                HttpResponseMessage response = await httpClient.PutAsync(rapi_path, content);

                if (!response.IsSuccessStatusCode)
                {
                    throw new HttpRequestException(string.Format("<{0}> {1}", (int)response.StatusCode, response.ReasonPhrase));
                }

                return await response.Content.ReadAsByteArrayAsync();
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// PUT方法來寫入控制器系統
        /// 這邊的PUT是byte[]資料
        /// </summary>
        /// <param name="rapi_path"></param>
        /// <param name="data"></param>
        /// <returns></returns>
        public async Task<int> PutAsync(string rapi_path, byte[] data)
        {
            try
            {
                // 用一個byte[]去做初始化
                HttpContent content = new ByteArrayContent(data);
                // Same body type as PutAsyncTS, but a failure returns the negated status and the
                // response goes to getResult, as in the pair version.
                content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");

                // Make the request 
                HttpResponseMessage response = httpClient.PutAsync(rapi_path, content).Result;

                if (!response.IsSuccessStatusCode)
                {
                    return -(int)response.StatusCode;
                }

                getResult = await response.Content.ReadAsByteArrayAsync();
                return getResult.Length;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        /// <summary>
        /// PUT方法來寫入控制器系統
        /// 這邊的PUT是byte[]資料
        /// </summary>
        /// <param name="rapi_path"></param>
        /// <param name="data"></param>
        /// <returns></returns>
        public int Put(string rapi_path, byte[] data)
        {
            Task<int> task = new Task<int>(() => {
                return PutAsync(rapi_path, data).GetAwaiter().GetResult();
            });

            task.Start();
            return task.Result;
        }

        /// <summary>
        /// 使用POST方法來寫入控制器系統，主要用於設定與寫入resource變數
        /// </summary>
        /// <param name="rapi_path"></param>
        /// <param name="pairs"></param>
        /// <returns></returns>
        public async Task<int> PostAsync(string rapi_path, Dictionary<string, string> pairs)
        {
            try
            {
                // 使用一般form送http post
                string qstr = "";
                // Builds the same key=value body joined by & as PutAsync, in the same order.
                foreach (KeyValuePair<string, string> entry in pairs)
                {
                    if (qstr != "")
                    {
                        qstr += "&";
                    }
                    qstr += entry.Key + "=" + entry.Value;
                }

                HttpContent content = new StringContent(qstr);
                content.Headers.ContentType = new MediaTypeHeaderValue("application/x-www-form-urlencoded");

                // Make the request 
                HttpResponseMessage response = httpClient.PostAsync(rapi_path, content).Result;
                
                if (!response.IsSuccessStatusCode)
                {
                    return -(int)response.StatusCode;
                }

                getResult = await response.Content.ReadAsByteArrayAsync();
                var ct = response.Content.Headers.ContentType;
                // A POST updates isJsonResult the same way a GET does.
                isJsonResult = (ct != null) ? ct.ToString() == "application/json" : false;

                return getResult.Length;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        public int Post(string rapi_path, Dictionary<string, string> pairs)
        {
            Task<int> task = new Task<int>(() => {
                return PostAsync(rapi_path, pairs).GetAwaiter().GetResult();
            });

            task.Start();
            return task.Result;
        }

        /// <summary>
        /// 使用DELETE方法來刪除控制器系統.
        /// </summary>
        /// <param name="rapi_path"></param>
        /// <returns></returns>
        public async Task<int> DeleteAsync(string rapi_path)
        {
            try
            {
                // DELETE returns the negated status or the body length and stores the body, as
                // GetAsync does.
                HttpResponseMessage response = await httpClient.DeleteAsync(rapi_path);
                if (!response.IsSuccessStatusCode)
                {
                    return -(int)response.StatusCode;
                }

                getResult = await response.Content.ReadAsByteArrayAsync();
                var ct = response.Content.Headers.ContentType;
                isJsonResult = (ct != null) ? ct.ToString() == "application/json" : false;

                return getResult.Length;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        public int Delete(string rapi_path)
        {
            Task<int> task = new Task<int>(() => {
                return DeleteAsync(rapi_path).GetAwaiter().GetResult();
            });

            task.Start();
            return task.Result;
        }

        /// <summary>
        /// 刪除檔名為file_path的檔案 
        /// </summary>
        /// <param name="file_path"></param>
        /// <returns></returns>
        public int DeleteFile(string file_path)
        {
            string path = "/files";
            // file_path must not be null. a.txt and /a.txt both delete /files/a.txt, and the
            // result is Delete's negated status or body length.
            if (!file_path.StartsWith("/"))
                path += "/";

            return this.Delete(path + file_path);
        }
        #endregion

    }
}
