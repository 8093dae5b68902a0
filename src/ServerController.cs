/*
 * Runs each server call, turns the raw reply into a ResponseItemData and a ServerControllerStatus,
 * and drives the dialogs for fetching device state and recovering from a failure. Each public API
 * method forwards to ServerConnect and then passes the reply through MakeReturnData.
 * GetSswAndActivatedFunctionList shows a receiving form and, when the server asks for recovery,
 * runs the recovery form. It then retries the fetch once, choosing temporary-ID or full
 * identification from the recovery result.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using LSManagementTool.Forms;
using LSManagementTool.Strings;
using System.Linq;
namespace LSManagementTool
{
    /// <summary>Tool-サーバ間制御クラス</summary>
    public class ServerController
    {
        #region Privateメソッド

        /// <summary>サーバからの応答を解釈する。</summary>
        /// <param name="body">受信したメッセージ</param>
        /// <param name="httpStatusCode">HTTPのステータスコード</param>
        /// <returns>Tuple{サーバからの返却値, Tool-サーバ間の制御用のステータス}</returns>
        private static Tuple<ResponseItemData, ServerControllerStatus> MakeReturnData(string body, int httpStatusCode)
        {
            // InternalError stays the result when a 200 reply has no status field.
            var toolServerStatus = ServerControllerStatus.InternalError;
            var responseData = new ResponseItemData();

            switch (httpStatusCode)
            {
                case 200:
                    // An empty body yields an empty object with a null Status, which keeps
                    // InternalError.
                    responseData = LSJson.ResponseDeserialize(body);
                    if (responseData.Status != null)
                    {
                        // The server's numeric code is cast straight to the enum; a number with no
                        // named member passes through unchanged and reaches callers' default
                        // branches.
                        toolServerStatus = (ServerControllerStatus)responseData.Status;
                    }
                    break;

                // HTTP 407 means the proxy asked for authentication.
                case 407:
                    toolServerStatus = ServerControllerStatus.ProxyError;
                    break;

                // Any other code, including -200 from an empty URL, is a connection error; the
                // response object is then empty, never null.
                default:
                    toolServerStatus = ServerControllerStatus.ConnectionError;
                    break;
            }

            return new Tuple<ResponseItemData, ServerControllerStatus>(responseData, toolServerStatus);
        }
        #endregion

        #region Publicメソッド
        /// <summary>
        /// サーバに接続できるか確認する。
        /// </summary>
        /// <returns>Tuple{サーバからの返却値, サーバとの通信エラーに関するステータス)</returns>
        public static Tuple<ResponseItemData, ServerControllerStatus> ServerAccsess()
        {
            var ret = ServerConnect.AccsessCheck();
            return MakeReturnData(ret.Item1, ret.Item2);
        }

        #region Get

        /// <summary>
        /// 出力機器リストデータとActivateCdFileで指定したファイル内の
        /// ソリューションアクティベーションコードをセットに認証チェックを実施します。
        /// </summary>
        /// <param name="devices">出力機器リストデータ</param>
        /// <returns>Tuple{サーバからの返却値, サーバとの通信エラーに関するステータス)</returns>
        public static Tuple<ResponseItemData, ServerControllerStatus> GetActivatedFunctionList(List<LsDevice> devices, bool useTmpId = false)
        {
            var ret = ServerConnect.GetActivatedFunctionList(devices,useTmpId);
            return MakeReturnData(ret.Item1, ret.Item2);
        }
        #endregion

        #region Activation

        #region 入力ソリューションアクティベーションコード認証
        /// <summary>
        /// 出力機器リストデータとソリューションアクティベーションコードリストをセットに認証チェックを実施します。
        /// </summary>
        /// <param name="devices">出力機器リストデータ</param>
        /// <param name="activateCds">アクティベーションコードリスト</param>
        /// <returns>Tuple{サーバからの返却値, サーバとの通信エラーに関するステータス)</returns>
        public static Tuple<ResponseItemData, ServerControllerStatus> ActivationCodeCheck(
            List<LsDevice> devices, List<string> activateCds)
        {
            var ret = ServerConnect.ActivationCodeCheck(devices, activateCds);
            return MakeReturnData(ret.Item1, ret.Item2);
        }

        /// <summary>
        /// 出力機器リストデータとActivateCdFileで指定したファイル内の
        /// ソリューションアクティベーションコードをセットに認証チェックを実施します。
        /// </summary>
        /// <param name="devices">出力機器リストデータ</param>
        /// <param name="activateCdsFile">アクティベーションコードファイル</param>
        /// <returns>Tuple{サーバからの返却値, サーバとの通信エラーに関するステータス)</returns>
        public static Tuple<ResponseItemData, ServerControllerStatus> ActivationCodeCheck(
            List<LsDevice> devices, string activateCdsFile)
        {
            var ret = ServerConnect.ActivationCodeCheck(devices, activateCdsFile);
            return MakeReturnData(ret.Item1, ret.Item2);
        }
        #endregion

        /// <summary>
        /// 出力機器リストデータとソリューションアクティベーションコードリストをセットに取得します。
        /// </summary>
        /// <param name="devices">出力機器リストデータ</param>
        /// <param name="activateCds">アクティベーションコードリスト</param>
        /// <returns>Tuple{サーバからの返却値, サーバとの通信エラーに関するステータス)</returns>
        public static Tuple<ResponseItemData, ServerControllerStatus> GetActivationDevices(
            List<LsDevice> devices, List<string> activateCds)
        {
            var ret = ServerConnect.GetActivationDevices(devices, activateCds);
            return MakeReturnData(ret.Item1, ret.Item2);
        }

        /// <summary>
        /// 出力機器リストデータとActivateCdFileで指定したファイル内の
        /// ソリューションアクティベーションコードをセットに取得します。
        /// </summary>
        /// <param name="devices">出力機器リストデータ</param>
        /// <param name="activateCdsFile">アクティベーションコードファイル</param>
        /// <returns>Tuple{サーバからの返却値, サーバとの通信エラーに関するステータス)</returns>
        public static Tuple<ResponseItemData, ServerControllerStatus> GetActivationDevices(
            List<LsDevice> devices, string activateCdsFile)
        {
            var ret = ServerConnect.GetActivationDevices(devices, activateCdsFile);
            return MakeReturnData(ret.Item1, ret.Item2);
        }

        public static Tuple<ResponseItemData, ServerControllerStatus> GetActivateCommand(LsDevice device, string commandId = "")
        {
            // The API takes a list, so the single device is wrapped in a one-element list.
            var ret = ServerConnect.GetActivateCommand(new List<LsDevice>() { device }, commandId);
            return MakeReturnData(ret.Item1, ret.Item2);
        }

        public static Tuple<ResponseItemData, ServerControllerStatus> SendActivateFinish(List<LsDevice> devices)
        {
            var ret = ServerConnect.SendActivateFinish(devices);
            return MakeReturnData(ret.Item1, ret.Item2);
        }

        public static Tuple<ResponseItemData, ServerControllerStatus> SendActivateResult(List<string> activateCds)
        {
            var ret = ServerConnect.SendActivateResult(activateCds);
            return MakeReturnData(ret.Item1, ret.Item2);
        }

        public static Tuple<ResponseItemData, ServerControllerStatus> SendActivateResult(string activateCdsFile)
        {
            var ret = ServerConnect.SendActivateResult(activateCdsFile);
            return MakeReturnData(ret.Item1, ret.Item2);
        }

        public static Tuple<ResponseItemData, ServerControllerStatus> SendActivateCancel()
        {
            var ret = ServerConnect.SendActivateCancel();
            return MakeReturnData(ret.Item1, ret.Item2);
        }
        #endregion

        /// <summary>
        /// Shows the server message, then the recovery form for devices that have at least one
        /// command ID, and reports errors according to the resulting status. CommandIds must be
        /// non-null on every device, or the filter throws.
        /// </summary>
        private static ServerControllerStatus RecoveryProcess(List<LsDevice> listDevice, string message)
        {
            using (var frmResultInfo = new FormResultInfo(StringTable.FormTitle_RecoveryProcess, message))
            {
                frmResultInfo.ShowDialog();
            }

            // リカバリー処理
            ServerControllerStatus serverStatus;
            using (var frm = new FormRecovery(listDevice.Where(x => x.CommandIds.Any()).ToList()))
            {
                frm.ShowDialog();
                serverStatus = frm.ServerControllerResponseStatus;
                switch (serverStatus)
                {
                    // Access errors are shown with the extra true argument, unlike the other error
                    // dialogs.
                    case ServerControllerStatus.AccsessError:
                        Forms.ErrorMessage.ShowErrorMessage(StringTable.FormTitle_CommunicationError, frm.ServerResponseMessage, true);
                        break;

                    case ServerControllerStatus.TempIdError:
                        Forms.ErrorMessage.ShowErrorMessage(StringTable.FormTitle_CommunicationError, frm.ServerResponseMessage);
                        break;

                    // Success and ConnectionError show no dialog here and are returned for the
                    // caller to handle.
                    case ServerControllerStatus.Success:
                        break;

                    case ServerControllerStatus.ConnectionError:
                        break;

                    default:
                        Forms.ErrorMessage.ShowErrorMessage(StringTable.FormTitle_Error, frm.ServerResponseMessage);
                        break;
                }
            }
            return serverStatus;
        }


        /// <summary>ソリューション切替対象機器リスト情報とActivateCodeに対応したSSWとソリューション状態を取得する。</summary>
        /// <param name="listDevice">取得対象機器リスト</param>
        /// <param name="tmpIdOnly">TmpIdだけの処理実施要求</param>
        /// <param name="needRecovery">リカバリー要否</param>
        /// <param name="checkDeviceAlive">機器生存確認実施要否</param>
        /// <returns>サーバー制御ステータス</returns>
        public static ServerControllerStatus GetSswAndActivatedFunctionList(List<LsDevice> listDevice, bool tmpIdOnly = false, bool needRecovery = true, bool checkDeviceAlive = false)
        {
            // The needRecovery and tmpIdOnly flags control the retry path. The recursive calls
            // pass needRecovery false, so recovery runs at most once per top-level call.
            ServerControllerStatus serverStatus;

            using (var frm = new FormReceiving(listDevice, tmpIdOnly, checkDeviceAlive))
            {
                frm.ShowDialog();
                serverStatus = frm.ServerStatus;
                switch (serverStatus)
                {
                    case ServerControllerStatus.NeedRecovery:                       // リカバリー実施要求
                        // リカバリー処理
                        if (needRecovery)
                        {
                            frm.ServerStatus = RecoveryProcess(listDevice, frm.Message);
                            if (frm.ServerStatus == ServerControllerStatus.Success)
                            {
                                // After a successful recovery, the retry fetches by temporary ID
                                // and checks that devices are alive.
                                frm.ServerStatus = GetSswAndActivatedFunctionList(listDevice, true, false, true);
                            }
                            else if (frm.ServerStatus == ServerControllerStatus.TempIdError)
                            {
                                // A temporary-ID error makes the retry send full device
                                // identification instead of temporary IDs.
                                frm.ServerStatus = GetSswAndActivatedFunctionList(listDevice, false, false, true);
                            }
                        }
                        break;

                    case ServerControllerStatus.ConnectionError:
                        Forms.ErrorMessage.ShowErrorMessage(StringTable.FormTitle_CommunicationError, StringTable.ErrorInfo_CheckNetwork);
                        break;

                    case ServerControllerStatus.AccsessError:
                        Forms.ErrorMessage.ShowErrorMessage(StringTable.FormTitle_CommunicationError, frm.Message, true);
                        break;

                    case ServerControllerStatus.Success:
                        break;

                    default:
                        Forms.ErrorMessage.ShowErrorMessage(StringTable.FormTitle_Error, frm.Message);
                        break;
                }
                // Read again so that the recovery or retry outcome written into frm.ServerStatus
                // is what gets returned, not the first result.
                serverStatus = frm.ServerStatus;
            }
            return serverStatus;
        }

        #endregion
    }
}
