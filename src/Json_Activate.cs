/*
 * Converts between the tool's LsDevice records and the JSON request and response shapes used by
 * the server, using Newtonsoft.Json. LSJson turns whole request and response objects into strings
 * and back, and builds lists of PostDevice from LsDevice lists, each list carrying a different
 * subset of fields for a particular request. Every PostItemData and PostDevice property is marked
 * DefaultValueHandling.Ignore, so any property left null is left out of the JSON. Which keys a
 * request contains therefore depends only on which properties a converter sets. The response
 * classes have no such setting, so keys missing from a reply come back as null properties.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Windows.Forms;
using LSManagementTool.Utilities;
using LSManagementTool.Forms;
using LSManagementTool.Strings;

namespace LSManagementTool
{
    /// <summary>
    /// Stateless helpers that ServerConnect uses to build request bodies. Each converter returns
    /// null for a null device list, which leaves the "devices" key out of the serialized request.
    /// </summary>
    internal static class LSJson
    {
        public static PostItemData PostDeserialize(string jsonstring)
        {
            // A null or empty body gives an object with every property null rather than a
            // deserialization error.
            if (String.IsNullOrEmpty(jsonstring))
                return new PostItemData();
            else
                return JsonConvert.DeserializeObject<PostItemData>(jsonstring);
        }
        /// <summary>
        /// Null properties are dropped from the output because of the Ignore attributes on
        /// PostItemData and PostDevice.
        /// </summary>
        public static string PostSerialize(PostItemData jsonObj)
        {
            return JsonConvert.SerializeObject(jsonObj);
        }

        public static ResponseItemData ResponseDeserialize(string jsonstring)
        {
            // An empty reply body gives an empty ResponseItemData whose Status is null, and
            // ServerController then reports it as InternalError.
            if (String.IsNullOrEmpty(jsonstring))
                return new ResponseItemData();
            else
                return JsonConvert.DeserializeObject<ResponseItemData>(jsonstring);
        }
        public static string ResponseSerialize(ResponseItemData jsonObj)
        {
            return JsonConvert.SerializeObject(jsonObj);
        }

        /// <summary>
        /// Builds the full identification of each device (activation ID, both MAC addresses and
        /// both model names) plus its status, with no TempId. It is used when the server has not
        /// yet issued temporary IDs.
        /// </summary>
        public static List<PostDevice> ConvertPostDeviceForGetTempId(List<LsDevice> devices)
        {
            if (devices is null) return null;

            var result = new List<PostDevice>();
            foreach (var d in devices)
            {
                // Macs always holds two entries; a null second address stays in the list and is
                // written as a JSON null inside the array.
                result.Add(new PostDevice()
                {
                    ActivationId = d.DeviceValidationId,
                    Macs = new List<string>() { d.MacAddress, d.MacAddress2 },
                    ModelNameAs = d.LsActivationModelName,
                    ModelNameDisp = d.Model,
                    Status = d.SolutionSwitchAllStatus
                });
            }
            return result;
        }

        /// <summary>
        /// Sends only the status and temporary ID of each device, for devices the server already
        /// knows by TempId. Every identifying field is left null, so only "status" and "tempId" are
        /// written.
        /// </summary>
        public static List<PostDevice> ConvertPostDeviceByTempId(List<LsDevice> devices)
        {
            if (devices is null) return null;

            var result = new List<PostDevice>();
            foreach (var d in devices)
            {
                result.Add(new PostDevice()
                {
                    Status = d.SolutionSwitchAllStatus,
                    TempId = d.TempId
                });
            }
            return result;
        }

        /// <summary>
        /// Two flags select optional fields. With status false, "status" is omitted. With
        /// challengeKeyCommandId false, "challengeKey" and "commandId" are omitted. For example,
        /// the finish request passes (true, false) and sends the identification fields, status and
        /// tempId, but no challenge key or command ID.
        /// </summary>
        public static List<PostDevice> ConvertSendDevice(List<LsDevice> devices, bool status, bool challengeKeyCommandId)
        {
            if (devices is null) return null;

            var result = new List<PostDevice>();
            foreach (var d in devices)
            {
                result.Add(new PostDevice()
                {
                    ActivationId = d.DeviceValidationId,
                    Macs = new List<string>() { d.MacAddress, d.MacAddress2 },
                    ModelNameAs = d.LsActivationModelName,
                    ModelNameDisp = d.Model,
                    ChallengeKey = challengeKeyCommandId ? d.PjlChallengeKey : null,
                    CommandId = challengeKeyCommandId ? d.CommandId : null,
                    Status = status ? d.SolutionSwitchAllStatus : null,
                    TempId = d.TempId
                });
            }
            return result;
        }

        /// <summary>
        /// Identifies each device only by temporary ID. It is used in code-check requests, where
        /// the server matches devices it returned earlier.
        /// </summary>
        public static List<PostDevice> TmpIdOnlyConvertSendDevice(List<LsDevice> devices)
        {
            if (devices is null) return null;

            var result = new List<PostDevice>();
            foreach (var d in devices)
            {
                result.Add(new PostDevice() { TempId = d.TempId });
            }
            return result;
        }

        /// <summary>
        /// Builds each device's command request from its challenge key, command ID and temporary
        /// ID.
        /// </summary>
        public static List<PostDevice> CommandConvertSendDevice(List<LsDevice> devices, string commandId = "")
        {
            if (devices is null) return null;

            var result = new List<PostDevice>();
            foreach (var d in devices)
            {
                // A non-empty commandId argument replaces every device's own CommandId. The
                // default empty string keeps each device's own value.
                result.Add(new PostDevice()
                {
                    ChallengeKey = d.PjlChallengeKey,
                    CommandId = string.IsNullOrEmpty(commandId) ? d.CommandId : commandId,
                    TempId = d.TempId
                });
            }
            return result;
        }

        /// <summary>
        /// Builds a device from a server reply with only Serial filled, taken from the activation
        /// ID. DeviceId is empty for every device built here, so in LsDevicesManager, which keys by
        /// DeviceId, they would replace one another.
        /// </summary>
        public static LsDevice ConvertUIDevice(ResponseDevice device)
        {
            return new LsDevice()
            {
                DeviceId = string.Empty,
                Model = "",
                Serial = device.ActivationId,
            };
        }
    }

    /// <summary>
    /// レスポンスJSON格納用データ
    /// </summary>
    [JsonObject]
    public class ResponseItemData
    {
        /// <summary>
        /// 出力結果ステータス (※servercode項目)
        //・1から9桁の文字列(返却コード)
    　　//1XXXXXXXXで始まる。
    　　//命名規則は" ローカルのJSON結果データ-03_サーバAPI_サーバ返却コードの作成ルール "を参照のこと
        /// </summary>
        [JsonProperty("status")]
        public int? Status { get; set; }

        /// <summary>
        /// 応答メッセージ
        /// </summary>
        [JsonProperty("message")]
        public string Message { get; set; }

        /// <summary>型番/コードファイル不正格納ファイル名</summary>
        [JsonProperty("codeErrorFile")]
        public string CodeErrorFile { get; set; }

        /// <summary>不正機器情報を格納したファイル名</summary>
        [JsonProperty("deviceErrorFile")]
        public string DeviceErrorFile { get; set; }

        /// <summary>ソリューション切替対象機器リストデータ</summary>
        [JsonProperty("devices")]
        public List<ResponseDevice> Devices { get; set; }

        /// <summary>ソリューションアクティベーションコードファイル</summary>
        [JsonProperty("activateCdsFile")]
        public string ActivateCdsFile { get; set; }

        /// <summary>入力パラメータで指定したソリューションアクティベーションコード全てがその後使用されたかどうかのフラグ</summary>
        [JsonProperty("usedAllActivateCds")]
        public bool? UsedAllActivateCds { get; set; }
    }

    /// <summary>
    /// ソリューション切替対象機器リスト情報格納用データ
    /// </summary>
    [JsonObject]
    public class PostItemData
    {
        /// <summary>ソリューション切替対象機器リストデータ</summary>
        [JsonProperty("devices", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public List<PostDevice> Devices { get; set; }

        /// <summary>入力ソリューションアクティベーションコード</summary>
        [JsonProperty("activateCds", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public List<string> ActivateCds { get; set; }

        /// <summary>入力ソリューションアクティベーションコードファイル</summary>
        [JsonProperty("activateCdsFile", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string ActivateCdsFile { get; set; }
    }

    /// <summary>
    /// 機器情報データ
    /// </summary>
    [JsonObject]
    public class PostDevice
    {
        /// <summary>ソリューションアクティベーションID</summary>
        [JsonProperty("activationId", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string ActivationId { get; set; }

        /// <summary>アクティベーション情報管理機能上の型番</summary>
        [JsonProperty("modelNameForAS", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string ModelNameAs { get; set; }

        /// <summary>ユーザー表示機能上の型番</summary>
        [JsonProperty("modelNameForDisplay", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string ModelNameDisp { get; set; }

        /// <summary>MACアドレス情報</summary>
        [JsonProperty("macs", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public List<string> Macs { get; set; }

        /// <summary>機器の一時ID</summary>
        [JsonProperty("tempId", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string TempId { get; set; }

        /// <summary>ソリューション切替対象機器リスト情報(各ソリューションのステータス)</summary>
        [JsonProperty("status", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string Status { get; set; }

        /// <summary>験チャレンジキー</summary>
        [JsonProperty("challengeKey", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string ChallengeKey { get; set; }

        /// <summary>アクティベーションコマンドID</summary>
        [JsonProperty("commandId", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string CommandId { get; set; }
    }

    /// <summary>
    /// ソリューション切替対象機器リスト情報
    /// </summary>
    [JsonObject]
    public class ResponseDevice
    {
        /// <summary>ソリューションアクティベーションID</summary>
        [JsonProperty("activationId")]
        public string ActivationId { get; set; }

        /// <summary>機器識別一時ID</summary>
        [JsonProperty("tempId")]
        public string TempId { get; set; }

        /// <summary>個別結果メッセージ</summary>
        [JsonProperty("message")]
        public string Message { get; set; }

        /// <summary>アクティベーションコマンドID</summary>
        [JsonProperty("commandIds")]
        public List<string> CommandIds { get; set; }

        /// <summary>ダウンロードするPJLファイル名</summary>
        [JsonProperty("updatePjlFile")]
        public string UpdatePjlFile { get; set; }

        /// <summary>再起動要求の有無</summary>
        [JsonProperty("reboot")]
        public bool? Reboot { get; set; }

        /// <summary>これまでのアクティベーション状況</summary>
        [JsonProperty("activated")]
        public bool? Activated { get; set; }
    }
}
