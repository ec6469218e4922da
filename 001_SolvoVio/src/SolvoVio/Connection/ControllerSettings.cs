/*
 * Carries the status fields a controller returns as JSON, which the settings window deserializes
 * to read ErrorCode. It also offers two helpers: a one-second ping, and a read of a controller
 * file that returns its JSON files property.
 */
using Welsarel.Studio.Bident;
using Newtonsoft.Json.Linq;
using System;
using System.Text;
using System.Threading.Tasks;
using System.Windows;

namespace SolvoVio.Connection
{
    public class ControllerSettings
    {
        public string Version;      // 版本號
        public string ErrorCode;    // 操作錯誤碼
        public string Message;      // 操作訊息
        public string Progress;     // 操作百分比
        public string Systype;      // 自定義用途
        public string Project;      // 自定義用途
        public string Datetime;     // 現在時間
        public string[] Log;        // 系統異常訊息Log

        public static bool PingController(string PingIP)
        {
            //Ping 連線功能 連線ip
            using System.Net.NetworkInformation.Ping Ping = new System.Net.NetworkInformation.Ping();
            //送出確認訊號要求訊號回應時間 設定1秒
            System.Net.NetworkInformation.PingReply Status = Ping.Send(PingIP, 1000);
            // Any status other than Success, a timeout included, gives false; exceptions thrown by
            // Send are not caught.
            if (Status.Status != System.Net.NetworkInformation.IPStatus.Success)
            {
                return false;
            }
            else
                return true;
        }
   
        /// <summary>
        /// 讀取Jason檔
        /// </summary>
        /// <returns></returns>
        public static async Task<JToken> GetFile(Controller ConnectionController,string Path)
        {
            //使用RAPI讀取資料
            byte[] Data = await ConnectionController.GetFile(Path);
            //GetFile讀到的是byte[]，所以要轉成Jason格式
            string StrJson = Encoding.Default.GetString(Data);
            // JObject.Parse throws unless the text is a JSON object, and a missing files key gives
            // null.
            JToken json = JObject.Parse(StrJson)["files"];
            return json;
        }
    }
}
