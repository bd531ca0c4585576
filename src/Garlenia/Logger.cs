/*
 * Sends exception details to a remote logging service over HTTP. The exception overloads split an
 * exception and its first inner exception into message and stack-trace strings, using "NOINNER"
 * when there is none. The five-string overload wraps these as a JSON record inside an outer JSON
 * envelope and hands it to postData. postData posts the text and returns the service's unescaped
 * reply, so failures come back as an empty or fixed string rather than an exception.
 */
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;

namespace Garlenia
{
    public static class Logger  
    {              
        private const int AppID = 22;
        /// <summary>
        /// Uses the marker "NOEXTRA" when the caller supplies no extra context.
        /// </summary>
        public static void AddLog(Exception ex)             
        {
            Logger.AddLog(ex, "NOEXTRA");
        }
        /// <summary>
        /// Only the first level of inner exception is recorded, and deeper inner exceptions are not
        /// read.
        /// </summary>
        public static async void AddLog(Exception ex, string extra)
        {
            if (ex.InnerException != null)              
                await AddLog(ex.Message, ex.StackTrace, ex.InnerException.Message, ex.InnerException.StackTrace, extra);
            else
                await AddLog(ex.Message, ex.StackTrace, "NOINNER", "NOINNER", extra);
        }        
        public static async Task<string> AddLog(string eMsg,string eStck,string iMsg,string iStck,string extra)
        {
            JObject jObject = new JObject();            
            // The local time is sent as text, day-month-year followed by 24-hour time.
            jObject.Add("Date", DateTime.Now.ToString("dd-MM-yyyy HH:mm:ss"));
            jObject.Add("AppID", AppID);
            jObject.Add("Extra", extra);            
            // Concatenating with string.Empty turns a null message or stack trace into an empty
            // string, so each field is always a string.
            jObject.Add("eMsg", eMsg + string.Empty);
            jObject.Add("eStck", eStck + string.Empty);
            jObject.Add("iMsg", iMsg + string.Empty);
            jObject.Add("iStck", iStck + string.Empty);
            JObject jObject2 = new JObject();
            jObject2.Add("Token", "<LOG_SERVICE_TOKEN>");
            // The log record is nested under Command as serialized JSON text, not as a child
            // object, so it arrives double-encoded.
            jObject2.Add("Command", jObject.ToString());
            try
            {
                return await postData(jObject2.ToString());
            }
            catch(Exception)
            {
                return "Bağlantı Hatası";
            }            
        }                     
        private static async Task<string> postData(string PostData)
        {
            try
            {
                string URL = "http://logservice.example/LogService.svc/AddLog";                      
                byte[] bytes = Encoding.UTF8.GetBytes(PostData);
                WebRequest WebReq = WebRequest.Create(URL);
                // Timeout is in milliseconds, so the request may wait up to five minutes.
                WebReq.Timeout = 300000;
                WebReq.Method = "POST";
                WebReq.ContentType = "application/json";
                WebReq.ContentLength = bytes.Length;
                Stream RequestStream = await WebReq.GetRequestStreamAsync();
                RequestStream.Write(bytes, 0, bytes.Length);
                RequestStream.Close();
                using (WebResponse WebResp = await WebReq.GetResponseAsync())
                {
                    RequestStream = WebResp.GetResponseStream();
                    StreamReader streamReader = new StreamReader(RequestStream);
                    // The reply is treated as a JSON string literal: escaped CR, LF and quotes
                    // become real characters and surrounding quotes are trimmed, so a body of
                    // "a\"b" becomes a"b.
                    string readToEnd = streamReader.ReadToEnd().Replace("\\r", "\r").Replace("\\u000d", "\r").Replace("\\u000a", "\n").Replace("\\n", "\n").Replace("\\\"", "\"").TrimStart(new char[]
                    {
                        '"'
                    }).TrimEnd(new char[]
                    {
                        '"'
                    });
                    streamReader.Close();
                    RequestStream.Close();
                    WebResp.Close();
                    return readToEnd;
                }
            }
            catch
            {
               
            }
            // Reached only when something in the request or read throws, since every such
            // exception is swallowed above.
            return string.Empty;            
        }            
    }
}
