/*
 * Sends each server API request as a JSON POST and returns the raw reply body with its HTTP status
 * code. Each public method picks an endpoint from ServerURL and builds the body with LSJson. It
 * then goes through HttpPost, which appends tool version, environment and language query
 * parameters and uses the shared Proxy settings. Interpreting the result is left to
 * ServerController.
 */
using System;
using System.Collections.Generic;
using System.Net;
using LSManagementTool.Utilities;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;

namespace LSManagementTool
{
    public static class ServerConnect
    {
        #region プロパティ

        /// <summary>
        /// Read on every request, so changing it affects all later calls.
        /// </summary>
        public static ProxySettings Proxy { get; set; }

        #endregion プロパティ

        #region publicメソッド
        /// <summary>
        /// Sends an empty JSON object ("{}") just to test that the server can be reached.
        /// </summary>
        public static Tuple<string,int> AccsessCheck()
        {
            var result = HttpPost(ServerURL.RootPath + ServerURL.AccsessCheckUrl,new JObject(),Proxy);
            LogTrace.TraceLog($"Response:{result.Item1}");
            return new Tuple<string, int>(result.Item1,result.Item2);
        }

        /// <summary>出力機器リストデータとActivateCdFileで指定したファイル内のソリューションアクティベーションコードをセットに認証チェックを実施します。</summary>
        /// <param name="devices">出力機器リストデータ</param>
        /// <returns>Tuple{サーバからの返却値, httpレスポンスコード}</returns>
        public static Tuple<string,int> GetActivatedFunctionList(List<LsDevice> devices,bool useTmpId=false)
        {
            var url = ServerURL.RootPath + ServerURL.GetActivatedFunctionListUrl;
            // Reads the first element, so the list must be non-null and hold at least one device;
            // otherwise this line throws.
            LogTrace.TraceLog(devices[0].TempId);
            // useTmpId selects between sending temporary IDs with status and sending full device
            // identification without a TempId.
            var postData = GetConvertPostDataForGetActivatedFunctionList(devices,useTmpId);
            var result = HttpPost(url, postData,Proxy);
            LogTrace.TraceLog($"Response:{result.Item1}");
            return new Tuple<string, int>(result.Item1,result.Item2);
        }

        #region アクティベーション

        /// <summary>
        /// The code list is sent with each device's temporary ID; the code file field stays null
        /// and is omitted.
        /// </summary>
        public static Tuple<string,int> ActivationCodeCheck(List<LsDevice> devices, List<string> activateCds)
        {
            var url = ServerURL.RootPath + ServerURL.ActivationCodeCheckUrl;
            var postData = GetConvertPostDataForActivateCheck(devices,activateCds);
            var result = HttpPost(url, postData,Proxy);
            LogTrace.TraceLog($"Response:{result.Item1}");
            return new Tuple<string, int>(result.Item1,result.Item2);
        }
        /// <summary>
        /// Same request as above but names a code file; the code list is omitted.
        /// </summary>
        public static Tuple<string,int> ActivationCodeCheck(List<LsDevice> devices, string activateCdsFile)
        {
            var url = ServerURL.RootPath + ServerURL.ActivationCodeCheckUrl;
            var postData = GetConvertPostDataForActivateCheck(devices, activateCdsFile);
            var result = HttpPost(url, postData,Proxy);
            LogTrace.TraceLog($"Response:{result.Item1}");
            return new Tuple<string, int>(result.Item1,result.Item2);
        }

        public static Tuple<string,int> GetActivationDevices(List<LsDevice> devices, List<string> activateCds)
        {
            var url = ServerURL.RootPath + ServerURL.GetActivationDevicesUrl;
            var postData = GetConvertPostDataForActivateCheck(devices, activateCds);
            var result = HttpPost(url, postData,Proxy);
            LogTrace.TraceLog($"Response:{result.Item1}");
            return new Tuple<string, int>(result.Item1,result.Item2);
        }

        public static Tuple<string,int> GetActivationDevices(List<LsDevice> devices, string activateCdsFile)
        {
            var url = ServerURL.RootPath + ServerURL.GetActivationDevicesUrl;
            var postData = GetConvertPostDataForActivateCheck(devices, activateCdsFile);
            var result = HttpPost(url, postData,Proxy);
            LogTrace.TraceLog($"Response:{result.Item1}");
            return new Tuple<string, int>(result.Item1,result.Item2);
        }
        /// <summary>
        /// An empty commandId lets each device keep its own command ID in the request.
        /// </summary>
        public static Tuple<string,int> GetActivateCommand(List<LsDevice> devices, string commandId = "")
        {
            var url = ServerURL.RootPath + ServerURL.GetActivateCommandUrl;
            var postData = GetConvertPostDataForGetActivatecomands(devices, commandId);
            var result = HttpPost(url, postData,Proxy);
            LogTrace.TraceLog($"Response:{result.Item1}");
            return new Tuple<string, int>(result.Item1,result.Item2);
        }

        public static Tuple<string,int> SendActivateFinish(List<LsDevice> devices)
        {
            var url = ServerURL.RootPath + ServerURL.SendActivateFinishUrl;
            var postData = GetConvertPostDataForSendFinish(devices);
            var result = HttpPost(url, postData,Proxy);
            LogTrace.TraceLog($"Response:{result.Item1}");
            return new Tuple<string, int>(result.Item1,result.Item2);
        }

        public static Tuple<string,int> SendActivateResult(List<string> activateCds)
        {
            var url = ServerURL.RootPath + ServerURL.SendActivateResultUrl;
            //dispのみのtempIdはなし
            var postData = GetConvertPostDataForActivateCheck(null, activateCds);
            var result = HttpPost(url, postData,Proxy);
            LogTrace.TraceLog($"Response:{result.Item1}");
            return new Tuple<string, int>(result.Item1,result.Item2);
        }

        public static Tuple<string,int> SendActivateResult(string activateCdsFile)
        {
            var url = ServerURL.RootPath + ServerURL.SendActivateResultUrl;
            //dispのみのtempIdはなし
            var postData = GetConvertPostDataForActivateCheck(null, activateCdsFile);
            var result = HttpPost(url, postData,Proxy);
            LogTrace.TraceLog($"Response:{result.Item1}");
            return new Tuple<string, int>(result.Item1,result.Item2);
        }
        /// <summary>
        /// Like the access check, this posts an empty object and relies on the endpoint alone.
        /// </summary>
        public static Tuple<string,int> SendActivateCancel()
        {
            var result = HttpPost(ServerURL.RootPath + ServerURL.CancelUrl, new JObject(),Proxy);
            LogTrace.TraceLog($"Response:{result.Item1}");
            return new Tuple<string, int>(result.Item1,result.Item2);
        }

        #endregion アクティベーション

        /// <summary>URLにJSONをHTTPポスト送受信して応答結果と、Http応答ステータスコードを返す。</summary>
        /// <param name="url">送信先URL</param>
        /// <param name="jobject"> 送信データのJSONObject</param>
        /// <param name="proxy">プロキシ設定</param>
        /// <param name="timeout">タイムアウト時間[ms]</param>
        /// <returns>Tuple{応答文字列, Http応答ステータスコード} </returns>
        private static Tuple<string,int> HttpPost(string url, JObject jobject, ProxySettings proxy, int timeout=25*1000)
        {
            // An empty URL skips the network and returns -200, which ServerController maps to
            // ConnectionError.
            if (string.IsNullOrEmpty(url))
                return new Tuple<string, int>(string.Empty, -200);

            // The tool version, environment ID and language are added to the query string of every
            // request, as they stand.
            url += "?ToolVersion=" + ToolCommonData.ToolVersion + "&envId=" + ToolCommonData.EnvId + "&language=" + ToolCommonData.Language;
            // The helper is disposed once the single request completes.
            using (var hc = new HttpHelper())
            {
                return hc.WebRequest(url, jobject.ToString(), proxy, timeout);
            }
        }

        /// <summary> //出力機器リストと取得済み型番コードファイルから認証チェックのリクエスト生成</summary>
        /// <param name="devices">出力機器リスト</param>
        /// <returns>リクエスト情報</returns>
        private static JObject GetConvertPostDataForGetActivatedFunctionList(List<LsDevice> devices, bool useTmpId = false)
        {
            // Serializes through LSJson so that null fields are dropped, then parses the text back
            // into a JObject, the type HttpPost takes.
            return (JObject)JsonConvert.DeserializeObject(LSJson.PostSerialize(new PostItemData()
            {
                Devices = useTmpId ? LSJson.ConvertPostDeviceByTempId(devices) : LSJson.ConvertPostDeviceForGetTempId(devices)
            }));
        }
        private static JObject GetConvertPostDataForGetActivatecomands(List<LsDevice> devices, string commandId = "")
        {
            return (JObject)JsonConvert.DeserializeObject(LSJson.PostSerialize(new PostItemData()
            {
                Devices = LSJson.CommandConvertSendDevice(devices, commandId)
            }));
        }

        private static JObject GetConvertPostDataForSendFinish(List<LsDevice> devices)
        {
            // Status is included, and challenge key and command ID are excluded.
            return (JObject)JsonConvert.DeserializeObject(LSJson.PostSerialize(new PostItemData()
            {
                Devices = LSJson.ConvertSendDevice(devices, true, false)
            }));
        }


        private static JObject GetConvertPostDataForActivateCheck(List<LsDevice> devices, List<string> activateCds)
        {
            // A null code list is logged and produces an empty body, so the request is still sent
            // as "{}".
            if (activateCds is null)
            {
                LogTrace.TraceLog("Error Input activateCodeList = null");
                return new JObject();
            }
            // ActivateCdsFile is null and is left out, so only one of the two code sources reaches
            // the server.
            return (JObject)JsonConvert.DeserializeObject(LSJson.PostSerialize(new PostItemData()
            {
                Devices = LSJson.TmpIdOnlyConvertSendDevice(devices),
                ActivateCds = activateCds,
                ActivateCdsFile = null
            }));
        }

        private static JObject GetConvertPostDataForActivateCheck(List<LsDevice> devices, string activateCdsFile)
        {
            // A null file name is logged and produces an empty body; the request is still sent.
            if (activateCdsFile is null)
            {
                LogTrace.TraceLog("Error Input activateCodefile = null");
                return new JObject();
            }
            return (JObject)JsonConvert.DeserializeObject(LSJson.PostSerialize(new PostItemData()
            {
                Devices = LSJson.TmpIdOnlyConvertSendDevice(devices),
                ActivateCds = null,
                ActivateCdsFile = activateCdsFile
            }));
        }
        #endregion publicメソッド
    }
}
