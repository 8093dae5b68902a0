/*
 * Drives an activation-sending dialog. Once the form is shown, a BackgroundWorker runs several
 * stages in order: a password check for network devices through an external process, a server
 * query for which devices need activation, and per-device fetching and sending of a command file
 * through Port9100Connect or the USB caller. It then notifies the server of completion, calls the
 * reboot helpers and saves a licence file. The worker never touches controls directly; it posts
 * action codes through ReportProgress, and ProgressChanged turns them into list refreshes,
 * progress steps or the final enabling of the buttons. Each device's Result carries its state from
 * stage to stage, and a later stage only takes devices still in the Sending state.
 */
using LSManagementTool.Strings;
using LSManagementTool.Utilities;
using LSManagementTool.Wrapper;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using LSManagementTool.Forms;

namespace LSManagementTool.Forms
{
	public partial class FormSending : Form
	{
		// progressBar1用指定
		const int ProgressActionUpdateList = 3;
		/// <summary>
		/// These values travel as ProgressPercentage in ReportProgress, so they are action codes
		/// for backgroundWorker1_ProgressChanged, not percentages.
		/// </summary>
		const int ProgressActionEnd = 2;
		const int ProgressActionProceed = 1;
		const int ProgressActionErrorEnd = 0;
		readonly List<LsDevice> _mSendDataDevice;
		readonly FormMain _formMain;
		/// <summary>
		/// Step size added to the progress bar for each ProgressActionProceed report.
		/// </summary>
		const int Devprg = 1;
		/// <summary>
		/// Cap on how many one-step increments the password-check polling loop may add, so a long
		/// check cannot fill the bar alone.
		/// </summary>
		const int passwordprg = 10;

		/// <summary>
		/// At most one of the code file and the code list is set, depending on which constructor
		/// ran; if the constructor's input was empty, both stay null.
		/// </summary>
		readonly string _activationCodeFile;
		readonly List<string> _activationCodeList;
		readonly string _networkDevicePassword;
		/// <summary>
		/// Temporary file, created in InitSetData, that carries the password-check input to the
		/// external process and its results back; each exit path of the check deletes it.
		/// </summary>
		string m_passcheckfile;
		/// <summary>
		/// External password-check process, started by CheckPasswordOperation, polled by
		/// CheckPasswordTask and disposed in Dispose.
		/// </summary>
		Process m_pwCheckProcess;

		enum ResColumn
		{
			Result = 4,
		}

		/// <summary>
		/// Status and message of the most recent server call. Every server helper overwrites them,
		/// and UpdateListWithServerError reads the status to pick the final device state.
		/// </summary>
		internal ServerControllerStatus ServerControllerResponseStatus;
		internal string ServerResponseMessage;

		/// <summary>
		/// Variant that takes activation codes from a file. An empty path only logs an error and
		/// leaves both code fields null, while the list and progress bar are still prepared.
		/// </summary>
		internal FormSending(List<LsDevice> devlist, string activationCodeFile, string networkDevicePassword, FormMain formMain)
		{
			LogTrace.TraceLog("> Sending() start");
			InitializeComponent();
			_formMain = formMain;
			_mSendDataDevice = devlist;
			// A null password is normalized to an empty string before it reaches the
			// password-check input file.
			_networkDevicePassword = string.IsNullOrEmpty(networkDevicePassword) ? string.Empty : networkDevicePassword;

			InitSetData(devlist);

			if (!string.IsNullOrEmpty(activationCodeFile))
			{
				_activationCodeFile = activationCodeFile;
				_activationCodeList = null;
				LogTrace.TraceLog("Input:Code File");
			}
			else
			{
				LogTrace.TraceLog("FormSending Input Error");
			}
		}

		/// <summary>
		/// Variant that takes activation codes as a list. A null or empty list only logs an error,
		/// as the file variant does.
		/// </summary>
		internal FormSending(List<LsDevice> devlist, List<string> acitivationCodeList, string networkDevicePassword, FormMain formMain)
		{
			LogTrace.TraceLog("> Sending() start");
			InitializeComponent();
			_formMain = formMain;
			_mSendDataDevice = devlist;
			_networkDevicePassword = string.IsNullOrEmpty(networkDevicePassword) ? string.Empty : networkDevicePassword;

			InitSetData(devlist);

			if (acitivationCodeList != null && acitivationCodeList.Count > 0)
			{
				_activationCodeList = acitivationCodeList;
				_activationCodeFile = null;
				LogTrace.TraceLog("Input:Code List");
			}
			else
			{
				LogTrace.TraceLog("FormSending Input Error");
			}
		}

		/// <summary>
		/// Fills the result list, locks both buttons until the worker finishes and sizes the
		/// progress bar; it runs before the worker starts, on the UI thread.
		/// </summary>
		void InitSetData(List<LsDevice> devlist)
		{
			CreateResultList(devlist);
			buttonSaveLog.Enabled = false;
			buttonOK.Text = StringTable.Button_OK;
			buttonOK.Enabled = false;

			//networkDevice指定
			//networkDevice指定無し初期化
			m_passcheckfile = Path.GetTempFileName();

			// The maximum is two steps per device plus three more. For example, 3 devices give 0 +
			// 2 + 2 + 2 = 6, then 1 + 6 + 1 + 1 = 9.
			progressBar1.Minimum = 0;
			progressBar1.Maximum = 0;
			// 1台あたり成功失敗
			devlist.ForEach(x => { progressBar1.Maximum += 2; });
			//利用企業確認＋カバー
			progressBar1.Maximum = 1 + progressBar1.Maximum + 1 + 1;
			// The wait cursor stays until FinishSendingTaskAndCanClose restores it.
			this.Cursor = Cursors.WaitCursor;
		}

		/// <summary>
		/// Moves the bar on the UI thread through Invoke, so both the worker and the UI handlers
		/// can call it. A complete call jumps to the maximum, and value 0 adds one step while the
		/// bar is below the maximum. Any other value is added only if the sum stays strictly below
		/// the maximum, so the bar reaches its end only through a complete call. For example, with
		/// Value 8 and Maximum 9, adding 1 is skipped because 9 &lt; 9 is false.
		/// </summary>
		private void SetProgressBarValue(bool complete, int value = 0)
		{
			try
			{
				progressBar1.Invoke(new Action(() =>
				{
					if (complete)
					{
						progressBar1.Value = progressBar1.Maximum;
					}
					else if (value == 0)
					{
						if (progressBar1.Value < progressBar1.Maximum)
						{
							progressBar1.Value += 1;
						}
					}
					else
					{
						if ((progressBar1.Value + value) < progressBar1.Maximum)
						{
							progressBar1.Value += value;
						}
					}
					progressBar1.Update();
				}));
			}
			catch (Exception e)
			{
				// A failing Invoke is only logged, so progress display never stops the sending
				// stages.
				LogTrace.TraceLog(@"SetProgressBarValue.Invoke Error:" + e.Message);
			}
		}

		/// <summary>
		/// 送信完了および送信エラー時の後処理
		/// </summary>
		private void FinishSendingTaskAndCanClose()
		{
			//networkDevice指定
			buttonOK.Enabled = true;
			// Saving the log is allowed only after all stages finish, when every row shows its
			// final state.
			buttonSaveLog.Enabled = true;
			SetProgressBarValue(true);
			this.Cursor = Cursors.Default;
		}

		/// <summary>
		/// パスワードチェック
		/// </summary>
		private int CheckPasswordTask()
		{
			//networkDevice指定
			Stopwatch sw = Stopwatch.StartNew();
			int passcnt = 0;

			while (!m_pwCheckProcess.HasExited)
			{
				//プログレスバー
				if (passcnt < passwordprg)
				{
					SetProgressBarValue(false);
					passcnt++;
				}
				sw.Stop();
				TimeSpan ts = sw.Elapsed;
				if (ts.Seconds > 30)
				{
					// A check still running is stopped, and fails like a check that ended in error.
					m_pwCheckProcess.Kill();
					m_pwCheckProcess.WaitForExit();
					break;
				}
				sw.Start();
				Thread.Sleep(200);
			}

			// A killed process is waited on first, so ExitCode is readable here.
			if (m_pwCheckProcess.ExitCode != 0)  
			{
				// networkDevice指定
				// パスワードチェックで異常が発生した場合、1台でも空のファイルが出力される
				File.Delete(m_passcheckfile);
				// Every network device is marked InternalError.
				foreach (var dev in _mSendDataDevice.Where(x => x.ConnectIf == ConnectInterface.Network))
				{
					dev.Result = new SendingResult
					{
						Errcode = 0,
						StageResult = (int)SendingResult.Stage.PassCheck, // challenge key取得での結果
						State = SendingState.InternalError
					};
				}
				return -1;
			}
			else
			{
				// networkDevice指定
				var retlist = DevConnectSnmpCaller.ReadPassCheckInfos(_mSendDataDevice, m_passcheckfile);
				// A null read of the results file is treated like a failed process.
				if (retlist == null)
				{
					File.Delete(m_passcheckfile);
					foreach (var dev in _mSendDataDevice.Where(x => x.ConnectIf == ConnectInterface.Network))
					{
						dev.Result = new SendingResult
						{
							Errcode = 0,
							StageResult = (int)SendingResult.Stage.PassCheck, // challenge key取得での結果
							State = SendingState.InternalError
						};
					}
					return -1;
				}
				var passchecklist = CreatePassCheckDeviceList(retlist, _mSendDataDevice);
				File.Delete(m_passcheckfile);
				// With any USB device present this stays 0 even if no network device passed, so
				// the USB devices can continue.
				if (_mSendDataDevice.All(x => x.ConnectIf == ConnectInterface.Network) && passchecklist.Count <= 0)
				{
					return -1;
				}
			}
			return 0;
		}

		/// <summary>
		/// Returns the DeviceIds allowed past the password check. USB devices and devices whose
		/// maker flag is false pass with no lookup. A network device is matched by IP to the first
		/// result with that address, and it is added only when that result's Item2 is true and
		/// Item3 is PassCheckOk. When Item2 is true but the check failed, the device is marked
		/// PasswordError. When there is no matching result, or Item2 is false, the device keeps the
		/// Result it already had.
		/// </summary>
		private static List<string> CreatePassCheckDeviceList(
			Tuple<string, bool, DevConnectSnmpCaller.PassCheckResult>[] results,
			List<LsDevice> devlist)
		{
			var ret = new List<string>();
			var resultlist = results.ToList();

			foreach (var dev in devlist)
			{
				//USB機器はパスワード判定無し
				if (dev.ConnectIf == ConnectInterface.Usb || !dev.BrotherDevice) // 対象メーカー以外はパスワード不要
				{
					ret.Add(dev.DeviceId);
					continue;
				}
				//以下network機
				var rectmp = resultlist.FirstOrDefault(x=>x.Item1 == dev.IpAddress);
				if (rectmp != null && rectmp.Item2)
				{
					if (rectmp.Item3 == DevConnectSnmpCaller.PassCheckResult.PassCheckOk)
					{
						ret.Add(dev.DeviceId);
					}
					else
					{
						dev.Result = new SendingResult
						{
							State = SendingState.PasswordError,
							StageResult = (int)SendingResult.Stage.PassCheck// challenge key取得での結果
						};
					}
				}
			}
			return ret;
		}

		/// <summary>
		/// Handles each device in parallel, up to SendTaskNum.MaxParatask at a time. It first reads
		/// the device's challenge key: by SNMP for network devices, by a USB query otherwise. It
		/// then asks the server for the device's command file and sends it. Results are written
		/// into each device's own Result. Each device reports Proceed on entry and again only if it
		/// reaches the end, so an early return costs one step; a final UpdateList report follows
		/// once every device is done.
		/// </summary>
		private int SendingFileTask(List<LsDevice> sendDevList)
		{
			LogTrace.TraceLog("SendingFileTask start");
			Parallel.ForEach(sendDevList, new ParallelOptions { MaxDegreeOfParallelism = SendTaskNum.MaxParatask }, dev =>
			{
				backgroundWorker1.ReportProgress(ProgressActionProceed);
				if (dev.Result.State != SendingState.Sending)
				{
					// ファイル送信成功の場合出力ログが煩雑になるため出力しない
					LogTrace.TraceLog($"{dev.IpAddress}:{dev.Result.State}");
				}
				// DoWork passes only devices in the Sending state, so from there the else branch
				// handles the non-network devices.
				if (dev.Result.State == SendingState.Sending && dev.ConnectIf == ConnectInterface.Network)
				{
					LogTrace.TraceLog($"Step1:{dev.IpAddress}:{dev.Result.State}");
					var result = DevConnectSnmpCaller.GetChallengeKeyMibDataToString(dev.IpAddress,dev.Serial);

					// An empty key ends this device as ConnectionErrorDevice before any server
					// call is made.
					if (string.IsNullOrEmpty(result))
					{
						dev.Result = new SendingResult
						{// setting completedが取得できない場合はerrcode触れない
							StageResult = (int)SendingResult.Stage.FileSend, State = SendingState.ConnectionErrorDevice
						};
						LogTrace.TraceLog($"Step1Error:{dev.IpAddress}:{dev.Result.State}:{result}");
						return;
					}
					dev.PjlChallengeKey = result;
					LogTrace.TraceLog(result);
				}
				else
				{
					// Two OIDs are read in one USB query: the serial number, to confirm the device
					// on this port is the listed one, and the challenge key that the command file
					// needs.
					var oiddatalist = new List<DevConnectUsbCaller.DevConnectUsbCallerMibData>
					{
						new DevConnectUsbCaller.DevConnectUsbCallerMibData
						{
							PrinterName = dev.PrinterName, DeviceId = dev.DeviceId, AdsFlag = dev.AdsUsbFlag, Oid = Mib.OidSerialNumber, 
						},
						new DevConnectUsbCaller.DevConnectUsbCallerMibData
						{
							PrinterName = dev.PrinterName, DeviceId = dev.DeviceId, AdsFlag = dev.AdsUsbFlag, Oid = Mib.OidBrPjlChallengeKey, 
						}
					};
					// If the USB query fails as a whole, the device ends as InternalError.
					if (!DevConnectUsbCaller.GetOidDataFromUsbDevice(ref oiddatalist))
					{
						dev.Result = new SendingResult
						{
							State = SendingState.InternalError
						};
						LogTrace.TraceLog($"can not connect device {dev.PrinterName}.{dev.Model}{dev.Serial}");
						return;
					}

					var oiddev = oiddatalist.FirstOrDefault(y =>
						y.DeviceId == dev.DeviceId &&
						y.Oid == Mib.OidSerialNumber); // Serial number取得
					// A failed or absent serial reading skips this check; only a successful
					// reading with a different value rejects the device.
					if (oiddev != null &&
						oiddev.ConnectResult == 0 &&
						oiddev.Value != dev.Serial)
					{
						LogTrace.TraceLog($"Serial number didn't match.{dev.PrinterName} {dev.Model} {dev.Serial}. Getvalue:{oiddev.Value}");
						//取得値が不満の場合-> id部を確認
						dev.Result = new SendingResult
						{
							State = SendingState.ConnectionErrorDevice
						};
						LogTrace.TraceLog($"can not connect device {dev.PrinterName}.{dev.Model}{dev.Serial}");
						return;
					}
					var USBdev = oiddatalist.FirstOrDefault(y => y.DeviceId == dev.DeviceId && y.Oid == Mib.OidBrPjlChallengeKey);// setting completed取得
					if (USBdev != null && USBdev.ConnectResult == 0)
					{
						dev.PjlChallengeKey = USBdev.Value;
						LogTrace.TraceLog(USBdev.Value);
					}
					else
					{
						dev.Result = new SendingResult
						{
							State = SendingState.ConnectionErrorDevice
						};
						LogTrace.TraceLog($"can not connect device {dev.PrinterName}.{dev.Model}{dev.Serial}");
						return;
					}
				}
				//Active pjlファイル取得
				var sendcode = GetActivatePjl(dev);
				// A missing command file is recorded as SessionTimeout at the PjlModelCheck stage.
				if (sendcode == null)
				{
					dev.Result = new SendingResult
					{
						State = SendingState.SessionTimeout, Errcode = 0,
						StageResult = (int)SendingResult.Stage.PjlModelCheck // Active pjl取得での結果
					};
				}
				else if (dev.ConnectIf == ConnectInterface.Network)
				{
					//SendingFileTask Net
					var obj = new SendDataObj { Ip = dev.IpAddress, Filedata = sendcode };
					var res = SendOperationForNet(ref obj);
					dev.Result = res.Item1;
					// SendOperationForNet always returns null as Item2, so this keeps the status
					// value that method already wrote to the device.
					dev.SolutionSwitchAllStatus = res.Item2 ?? dev.SolutionSwitchAllStatus;
				}
				else
				{
					//SendingFileTask USB
					var res = DevConnectUsbCaller.SendOperationForUsb(dev.PrinterName, dev.AdsUsbFlag, dev.DeviceId, sendcode);
					// The USB send result is used only when the follow-up status read returns
					// text; an empty status replaces it with ConnectionErrorDevice and clears the
					// stored status.
					var getallstatus = DevConnectUsbCaller.GetSolutionSwitchAllStatusForUsb(dev);
					if (string.IsNullOrEmpty(getallstatus))
					{
						dev.Result = new SendingResult
						{
							State = SendingState.ConnectionErrorDevice,
							Errcode = 601
							// State completedが取得できない=通信障害
						};
						dev.SolutionSwitchAllStatus = string.Empty;
					}
					else
					{
						dev.Result = res;
						dev.SolutionSwitchAllStatus = getallstatus;
					}
				}
				backgroundWorker1.ReportProgress(ProgressActionProceed);
			});
			backgroundWorker1.ReportProgress(ProgressActionUpdateList);
			return 0;
		}

		/// <summary>
		/// Carries one network send's input and output: SendData fills Res and Readback.
		/// </summary>
		class SendDataObj
		{
			public int Res;
			public string Ip;
			public byte[] Filedata;
			public byte[] Readback;
		}

		/// <summary>
		/// Returns the Port9100Connect result code, also stored in obj.Res; any non-zero result is
		/// logged with the target IP.
		/// </summary>
		private static int SendData(ref SendDataObj obj, bool readback)
		{
			obj.Res = Port9100Connect.DoPort9100Connect(obj.Ip, obj.Filedata, readback, out obj.Readback);
			if (obj.Res != 0)
			{
				LogTrace.TraceLog($"Send Data to [{obj.Ip}] error : {obj.Res}");
			}
			return obj.Res;
		}

		/// <summary>
		/// Network対象機器に対して命令送信条件確認とデータ送信
		/// </summary>
		/// <param name="obj">SendDataObj</param>
		private Tuple<SendingResult, string> SendOperationForNet(ref SendDataObj obj)
		{
			var ret = new SendingResult { State = SendingState.UnKnown, Errcode = 0 };
			string defres = null;
			var snmp = new BrMuSnmpCaller();

			ret.StageResult = (int)SendingResult.Stage.BusyCheck; // 送信条件確認での結果

			// pjl送信前の機器状態確認
			var res = snmp.SNMPGet_Integer(obj.Ip,
				Mib.OidGdStatusBusy, out var devSt,
				2, 0, "public");
			switch (res)
			{
				case BrMuSnmpCaller.SnmpRes.SnmpErrOk:
					if (devSt != 0)
					{
						ret.State = SendingState.DeviceBusyError;
						ret.Errcode = 99; // widgetで指定した独自エラー値
						return new Tuple<SendingResult, string>(ret, defres);
					} 
					// State completedがIdleならば処理継続
					break;
				case BrMuSnmpCaller.SnmpRes.SnmpErrConnectNoDevice:
					// Station NGの可能性が高い（SSL/TLS NGはerrcodeが取得できるため）
					ret.State = SendingState.ConnectionErrorDevice;
					// 指定したIPアドレスに対応するデバイスがネットワーク上に見つからない
					ret.Errcode = (int) res;
					return new Tuple<SendingResult, string>(ret, defres);
				case BrMuSnmpCaller.SnmpRes.SnmpErrNoDevice:
				case BrMuSnmpCaller.SnmpRes.SnmpErrAuthFail:
				case BrMuSnmpCaller.SnmpRes.SnmpErrOther:
				case BrMuSnmpCaller.SnmpRes.SnmpErrParam:
				case BrMuSnmpCaller.SnmpRes.SnmpErrPrivacy:
				case BrMuSnmpCaller.SnmpRes.SnmpErrGenErr:
				case BrMuSnmpCaller.SnmpRes.SnmpErrV1Fail:
				case BrMuSnmpCaller.SnmpRes.SnmpErrSslTlsInternalErr:
				case BrMuSnmpCaller.SnmpRes.SnmpErrInitFail:
				case BrMuSnmpCaller.SnmpRes.SnmpErrSslTlsOtherErr:
				case BrMuSnmpCaller.SnmpRes.SnmpErrBadParam:
					ret.State = SendingState.InternalError;
					ret.Errcode = (int)res;
					return new Tuple<SendingResult, string>(ret, defres);
			}

			// From this point every outcome is recorded at the FileSend stage instead of
			// BusyCheck.
			ret.StageResult = (int)SendingResult.Stage.FileSend; // 処理結果

			//送信処理
			SendData(ref obj, false);

			LogTrace.TraceLog("Send ended.");

			if (obj.Res == 0)
			{
				string ip = obj.Ip;
				// The device is found again by IP, so if two list entries share an IP, the first
				// one's status is updated.
				var target = _mSendDataDevice.FirstOrDefault(x => x.IpAddress == ip);
				if (target != null)
				{
					var temp = target.SolutionSwitchAllStatus;
					// SolutionSwitchAllStatus: 送信成功した機器の値のみ更新する
					target.SolutionSwitchAllStatus = DevConnectSnmpCaller.GetSolutionSwitchAllStatusForNet(ip, target.SolutionSwitchAllStatus, 3, 3000);

					// state complete取得できない=送信失敗とみなして後続の処理を継続しない
					if (string.IsNullOrEmpty(target.SolutionSwitchAllStatus))
					{
						ret.State = SendingState.ConnectionErrorDevice;
						// The earlier status is restored, so a failed read does not erase the last
						// known value.
						target.SolutionSwitchAllStatus = temp;
					}
					else
					{
						ret.State = SendingState.Sending;
					}
				}
				else
				{
					ret.State = SendingState.InternalError;
				}
			}
			else
			{
				// Send results above 10000 are recorded as device connection errors and all other
				// non-zero results as internal errors; both keep the raw result as Errcode.
				if (obj.Res > 10000)
				{
					ret.State = SendingState.ConnectionErrorDevice;
					ret.Errcode = obj.Res;
				}
				else
				{
					ret.State = SendingState.InternalError;
					ret.Errcode = obj.Res;
				}
			}
			return new Tuple<SendingResult, string>(ret, defres);
		}

		/// <summary>
		/// devlistを基にリスト作成
		/// </summary>
		/// <param name="devlist">リストに表示する機器情報</param>
		private void CreateResultList(List<LsDevice> devlist)
		{
			if (devlist == null)
			{
				throw new ArgumentNullException(nameof(devlist));
			}
			listView_Result.BeginUpdate();
			listView_Result.Items.Clear();
			
			foreach (var dev in devlist)
			{
				var item = new ListViewItem(dev.NodeName);
				item.SubItems.Add(dev.IpAddress);
				item.SubItems.Add(dev.Serial);
				item.SubItems.Add(dev.Model);
				item.SubItems.Add("");
				item.Tag = dev.DeviceId;
				listView_Result.Items.Add(item);
			}
			
			listView_Result.EndUpdate();
		}

		/// <summary>
		/// 各機器のstate更新
		/// </summary>
		/// <param name="tmpSendDataDevice">自機器リスト</param>
		private void UpdateListStatus(List<LsDevice> tmpSendDataDevice)
		{
			listView_Result.BeginUpdate();
			try
			{
				foreach (ListViewItem item in listView_Result.Items)
				{
					// 4 = Status
					foreach (var dev in tmpSendDataDevice)
					{
						if (dev.DeviceId != (string)item.Tag)
						{
							continue;
						}

						if (string.IsNullOrEmpty(dev.SendingResultMessage))
						{
							item.SubItems[(int)ResColumn.Result].Text = dev.GetResultString();
						}
						else
						{
							item.SubItems[(int)ResColumn.Result].Text = dev.SendingResultMessage;
						}
						break;
					}
				}
			}
			catch (Exception e)
			{
				LogTrace.TraceLog($@"UpdateListRegisterStatus Error {e.Message}");
			}
			listView_Result.EndUpdate();
		}

		private void buttonOK_Click(object sender, EventArgs e)
		{
			Close();
		}

		/// <summary>
		/// Asks the server which devices to activate, using the code file when one is set and the
		/// code list otherwise. It returns false on a server failure, when Devices is null, and
		/// when every returned device already has Activated true. Otherwise each device is matched
		/// by TempId. A device with no match becomes InternalError. A device with command IDs takes
		/// the first one and stays Sending. A device without any is marked SendFileSuccess with the
		/// server's message and is not sent to.
		/// </summary>
		private Tuple<bool, List<LsDevice>> GetTargetDevicesFromServer(List<LsDevice> sendDevices)
		{
			Tuple<ResponseItemData, ServerControllerStatus> res;
			if (!string.IsNullOrEmpty(_activationCodeFile))
			{
				res = ServerController.GetActivationDevices(sendDevices, _activationCodeFile);
			}
			else
			{
				res = ServerController.GetActivationDevices(sendDevices, _activationCodeList);
			}

			ServerResponseMessage = res.Item1.Message;
			ServerControllerResponseStatus = res.Item2;

			if (ServerControllerResponseStatus != ServerControllerStatus.Success)
			{
				LogTrace.TraceLog($@"GetTargetDevicesFromServer()Error:{res.Item1.Status}:{ServerResponseMessage}");
				return new Tuple<bool, List<LsDevice>>(false, null);
			}

			if (res.Item2 == ServerControllerStatus.Success &&
					res.Item1.Devices != null &&
					!res.Item1.Devices.All(x =>
							x.Activated.HasValue &&
							x.Activated == true
					)
				)
			{
				foreach (var dev in sendDevices)
				{
					var resdev = res.Item1.Devices.FirstOrDefault(x => x.TempId == dev.TempId);
					if (resdev == null)
					{
						dev.Result = new SendingResult
						{
							State = SendingState.InternalError,
							StageResult = (int)SendingResult.Stage.FileSend
						};
						continue;
					}
					if (resdev.CommandIds.Any())
					{
						dev.CommandId = resdev.CommandIds[0];
						dev.Result = new SendingResult { State = SendingState.Sending, StageResult = (int)SendingResult.Stage.FileSend };
					}
					else
					{
						dev.Result = new SendingResult { State = SendingState.SendFileSuccess, StageResult = (int)SendingResult.Stage.FileSend };
						dev.SendingResultMessage = resdev.Message;
					}
				}
				// The same list object that came in is returned, now updated in place.
				return new Tuple<bool, List<LsDevice>>(true, sendDevices);
			}
			return new Tuple<bool, List<LsDevice>>(false, null);
		}

		/// <summary>
		/// Tells the server to cancel, and returns true only on Success. An access error shows a
		/// dialog with the extra flag set, and other failures show a plain dialog. A connection
		/// error shows no dialog; it only swaps the stored message for the connection-failed text.
		/// </summary>
		private bool CancelToServer()
		{
			var res = ServerController.SendActivateCancel();
			ServerResponseMessage = res.Item1.Message ?? string.Empty;
			ServerControllerResponseStatus = res.Item2;

			bool canceled = false;

			switch (ServerControllerResponseStatus)
			{
				case ServerControllerStatus.Success:
					LogTrace.TraceLog("CancelToServer()success");
					canceled = true;
					break;
				case ServerControllerStatus.AccsessError:
					LogTrace.TraceLog($"CancelToServer()Error:{res.Item1.Status}:{res.Item1.Message}");
					ErrorMessage.ShowErrorMessage(
						StringTable.FormTitle_Error,
						res.Item1.Message,
						true);
					break;
				case ServerControllerStatus.ConnectionError:
					LogTrace.TraceLog($"CancelToServer()Error:{res.Item1.Status}:{res.Item1.Message}");
					ServerResponseMessage = StringTable.ErrorInfo_ConnectNetworkFailed;
					break;
				default:
					LogTrace.TraceLog($"CancelToServer()Error:{res.Item1.Status}:{res.Item1.Message}");
					ErrorMessage.ShowErrorMessage(
						StringTable.FormTitle_Error,
						res.Item1.Message);
					break;
			}

			return canceled;
		}

		/// <summary>
		/// Reports the sending devices to the server and returns its per-device responses, or false
		/// with null when the status is not Success.
		/// </summary>
		private Tuple<bool, List<ResponseDevice>> SendActivateFinish(List<LsDevice> devices)
		{
			var res = ServerController.SendActivateFinish(devices);
			ServerResponseMessage = res.Item1.Message;
			ServerControllerResponseStatus = res.Item2;

			if (ServerControllerResponseStatus != ServerControllerStatus.Success)
			{
				LogTrace.TraceLog($"SendActivateFinish()Error:{res.Item1.Status}:{ServerResponseMessage}");
				return new Tuple<bool, List<ResponseDevice>>(false, null);
			}
			return new Tuple<bool, List<ResponseDevice>>(true, res.Item1.Devices);
		}

		/// <summary>
		/// Fetches the activation result and writes the returned licence file, which is decoded
		/// from Base64, read as ASCII text and saved with a UTF-8 BOM. Both a failed status and a
		/// missing UsedAllActivateCds value return false before any file is written.
		/// </summary>
		private bool SendActivateCodeResult()
		{
			Tuple<ResponseItemData, ServerControllerStatus> res;
			if (!string.IsNullOrEmpty(_activationCodeFile))
			{
				res = ServerController.SendActivateResult(_activationCodeFile);
			}
			else
			{
				res = ServerController.SendActivateResult(_activationCodeList);
			}

			ServerResponseMessage = res.Item1.Message;
			ServerControllerResponseStatus = res.Item2;

			if (ServerControllerResponseStatus != ServerControllerStatus.Success)
			{
				LogTrace.TraceLog($"SendActivateCodeResult()Error:{res.Item1.Status}:{ServerResponseMessage}");
				return false;
			}
			if (!res.Item1.UsedAllActivateCds.HasValue)
			{
				LogTrace.TraceLog("InternalErro:UsedAllActivateCds=null");
				return false;
			}
			LogTrace.TraceLog($"UsedAllActivateCds:{res.Item1.UsedAllActivateCds}");

			//ライセンスファイルパス設定
			string licencepath = AppInfo.GetUserLogPath() + @"\licence.lic";
			//logフォルダ作成
			if (!DirectoryUtils.SafeCreateDirectory(Path.GetDirectoryName(licencepath)))
			{
				//作成できない場合はdocumentsフォルダ
				licencepath = Environment.GetFolderPath(Environment.SpecialFolder.Personal) + @"\licence.lic";
			}
			//ファイルがあるかでうの時にファイル名の後にswitchのタイムスタンプつける
			if (FileUtil.IsFileLocked(licencepath))
			{
				// A locked file is left alone, and the licence is written to a name with licence_
				// followed by a yyyyMMddHHmm timestamp.
				licencepath = Path.GetDirectoryName(licencepath) + @"\licence_" + DateTime.Now.ToString("yyyyMMddHHmm") + ".lic";
			}
			try
			{
				//ファイル作成（～.lic）
				using (FileWriter writer = new FileWriter(licencepath, new UTF8Encoding(true)))
				{
					//送られてきたファイル変換
					writer.WriteData(Encoding.ASCII.GetString(Convert.FromBase64String(res.Item1.ActivateCdsFile)));
				}
			}
			catch (Exception e)
			{
				ErrorMessage.ShowErrorMessage(StringTable.FormTitle_Error, e.Message);
				LogTrace.TraceLog(e);
				return false;
			}
			// The server message uses {0} as the place for the saved file's path.
			ServerResponseMessage = res.Item1.Message.Replace("{0}", licencepath);
			return true;
		}

		/// <summary>
		/// Returns the decoded command file only when the server answers with exactly one device
		/// whose TempId matches and whose UpdatePjlFile is present. In every other case it returns
		/// null, and only a device mismatch is logged.
		/// </summary>
		private byte[] GetActivatePjl(LsDevice device)
		{
			var res = ServerController.GetActivateCommand(device, "");
			ServerResponseMessage = res.Item1.Message;
			ServerControllerResponseStatus = res.Item2;

			if (res.Item1.Devices != null && res.Item1.Devices.Count == 1 && res.Item1.Devices.First().TempId == device.TempId)
			{
				if (res.Item1.Devices.First().UpdatePjlFile != null)
				{
					return Convert.FromBase64String(res.Item1.Devices.First().UpdatePjlFile);
				}
			}
			else
			{
				LogTrace.TraceLog($@"GetActivatePJL()Error:{res.Item1.Status}:{ServerResponseMessage}");
			}

			return null;
		}

		private void Sending_Shown(object sender, EventArgs e)
		{
			// The worker starts once the form is visible, so the first progress reports have a
			// shown window to update.
			backgroundWorker1.RunWorkerAsync();
		}

		/// <summary>
		/// Runs the server query and copies each returned CommandId and Result into the form's own
		/// device list, matched by TempId.
		/// </summary>
		private bool GetTargetDevicesFromServerTask(List<LsDevice> targetDevs)
		{
			var res = GetTargetDevicesFromServer(targetDevs);
			if (!res.Item1)
			{
				return false;
			}
			// 更新
			foreach (var dev in _mSendDataDevice)
			{
				var target = res.Item2.FirstOrDefault(x => x.TempId == dev.TempId);
				if (target != null)
				{
					dev.CommandId = target.CommandId;
					dev.Result = target.Result;
				}
			}
			return true;
		}
		/// <summary>
		/// 指定したネットワーク機器(networkDevice)のパスワード確認
		/// </summary>
		private bool CheckPasswordOperation()
		{
			foreach (var dev in _mSendDataDevice)
			{
				dev.Result = new SendingResult
				{
					Errcode = 0,
					StageResult = (int)SendingResult.Stage.PassCheck,
					State = SendingState.Sending
				};
			}
			if (!DevConnectSnmpCaller.CreatePassCheckInputFile(m_passcheckfile,_mSendDataDevice,_networkDevicePassword))
			{
				//ファイルが作れない
				File.Delete(m_passcheckfile);
				foreach (var dev in _mSendDataDevice.Where(x => x.ConnectIf == ConnectInterface.Network))
				{
					dev.Result = new SendingResult
					{
						Errcode = 0,
						StageResult = (int)SendingResult.Stage.PassCheck, // oid確認
						State = SendingState.InternalError
					};
				}
				return false;
			}

			// The caller may set the process to null, and that case is handled next.
			DevConnectSnmpCaller.CreatePassCheckProcess(m_passcheckfile,ref m_pwCheckProcess);
			if (m_pwCheckProcess == null)
			{
				File.Delete(m_passcheckfile);
				// パスワードチェック条件に合致する機器が無い場合
				foreach (var dev in _mSendDataDevice.Where(x => x.ConnectIf == ConnectInterface.Network))
				{
					dev.Result = new SendingResult
					{
						Errcode = 0,
						StageResult = (int)SendingResult.Stage.PassCheck, // oid確認
						State = SendingState.InternalError
					};
				}
				return false;
			}
			return (CheckPasswordTask() == 0);
		}

		/// <summary>
		/// When the last stored server status is not Success, it is mapped onto every device still
		/// in the Sending state: TempIdError becomes SessionTimeout, ConnectionError becomes
		/// ConnectionErrorServer, and anything else becomes InternalError. With a Success status,
		/// the list is only refreshed.
		/// </summary>
		private void UpdateListWithServerError(List<LsDevice> devices)
		{
			if (ServerControllerResponseStatus != ServerControllerStatus.Success)
			{
				if (ServerControllerResponseStatus == ServerControllerStatus.TempIdError)
				{
					foreach (var dev in devices.Where(x => x.Result.State == SendingState.Sending))
					{
						dev.Result.State = SendingState.SessionTimeout;
					}
				}
				else if (ServerControllerResponseStatus == ServerControllerStatus.ConnectionError)
				{
					foreach (var dev in devices.Where(x => x.Result.State == SendingState.Sending))
					{
						dev.Result.State = SendingState.ConnectionErrorServer;
					}
				}
				else
				{
					foreach (var dev in devices.Where(x => x.Result.State == SendingState.Sending))
					{
						dev.Result.State = SendingState.InternalError;
					}
				}
			}
			UpdateListStatus(devices);
		}

		/// <summary>
		/// On a normal finish, every device still in the Sending state counts as successfully sent.
		/// </summary>
		private void UpdateListSuccessEnd(List<LsDevice> devices)
		{
			foreach (var dev in devices.Where(x => x.Result.State == SendingState.Sending))
			{
				dev.Result.State = SendingState.SendFileSuccess;
			}
			UpdateListStatus(devices);
		}

		private void Sending_Load(object sender, EventArgs e)
		{

		}

		/// <summary>
		/// Searches for USB devices again and waits for both the search task and the USB search
		/// process. It then merges the managed network devices with the new USB and ADS lists,
		/// drops entries with the same IDs through FormMain and stores the rest in the device
		/// manager.
		/// </summary>
		private async Task ResearchUsb()
		{
			//USBのみ再検索
			var searchUsb = new SearchDevice(null, true, SnmpMode.Ipbc, string.Empty);
			if (searchUsb.TaskSearch != null)
			{
				await Task.WhenAll(searchUsb.TaskSearch);
			}
			//USB検索終了の為
			searchUsb.UsbSearchProcess?.WaitForExit();
			searchUsb.DoSearch();

			var networkdevice = LsDevicesManager.Instance.GetAll().Where(x => x.ConnectIf == ConnectInterface.Network).ToList();
			var usbdevlist = searchUsb.NewUsbDeviceList;
			var adsdevlist = searchUsb.NewAdsDeviceList;

			var new_all = networkdevice.Union(usbdevlist).Union(adsdevlist).ToList();
			// 現在のリストと取得したリストから同一のInstancePath,DeviceIdの物を削除
			var sameredevice = _formMain.DeleteSameId(new_all);
			LsDevicesManager.Instance.AddOrUpdate(sameredevice);

			FormMain.FromSendForm = true;
		}

		/// <summary>
		/// The outputDir variable is reused: after the dialog it holds the chosen file path, not
		/// the folder. The export writes the list view's current rows, so it reflects the shown
		/// results.
		/// </summary>
		private void buttonSaveLog_Click(object sender, EventArgs e)
		{
			string outputDir = AppInfo.GetUserLogPath();
			if (!Directory.Exists(outputDir))
			{
				// 設定フォルダがなければ作成する
				Directory.CreateDirectory(outputDir);
			}

			using (SaveFileDialog dialog = new SaveFileDialog())
			{
				// csvファイルでのみ保存可能にする
				dialog.Filter = "csv files (*.csv)|*.csv";
				dialog.FileName = AppInfo.DefaultLogFileName;
				//logフォルダを開く
				dialog.InitialDirectory = outputDir;
				if (dialog.ShowDialog() == DialogResult.OK)
				{
					// 保存ボタンが押下された
					outputDir = dialog.FileName;
				}
				else
				{
					return; // キャンセルボタンを押下された場合保存しない
				}
			}

			try
			{
				//書き出し
				using (FileWriter writer = new FileWriter(outputDir, new UTF8Encoding(true)))
				{
					writer.WriteLineData(FormItemExport.FormattedDataForExport(listView_Result, false));
				}
			}
			catch (Exception exp)
			{
				ErrorMessage.ShowErrorMessage(StringTable.FormTitle_Error, exp.Message);
				LogTrace.TraceLog(exp);
			}
		}

		/// <summary>
		/// Runs the stages in order on the worker thread. A stage that leaves no usable device ends
		/// the run with ErrorEnd, or with End when nothing is left to send. The finish
		/// notification, reboot, licence saving and reboot wait take only devices that are still
		/// Sending.
		/// </summary>
		private void backgroundWorker1_DoWork(object sender, DoWorkEventArgs e)
		{
			// ui busy
			backgroundWorker1.ReportProgress(ProgressActionProceed);

			// Every device's state is reset first; CheckPasswordOperation then overwrites it with
			// Sending.
			_mSendDataDevice.ForEach(x =>{x.Result.State = SendingState.UnKnown;});//保険

			// networkとdevice_passwordでセットされた機器を対象にパスワード確認を実施する（network指定無より先に確認する）
			// usbは処理チェック実施外（チェック実施時は結果を内部でセット）
			CheckPasswordOperation();

			// イベントログ取得の機器数決定
			backgroundWorker1.ReportProgress(ProgressActionUpdateList);

			// 内部エラー・パスワード誤りではないものを残す
			var selectDevList = _mSendDataDevice.Where(x => x.Result.State != SendingState.InternalError && x.Result.State != SendingState.PasswordError).ToList();

			// When every device failed the password check, the server session is cancelled and the
			// run ends as an error.
			if (selectDevList.Count == 0)
			{
				// GetTargetDevicesFromServerTaskを行わないのでその処理のなかでキャンセル確認していたところ追加
				// 完了お知らせを外してキャンセルだけ呼ぶ
				CancelToServer();
				// networkDevice指定
				backgroundWorker1.ReportProgress(ProgressActionErrorEnd);
				return;
			}

			// ライセンスファイルを確認する
			// （共通処理化に当たり、トークン認証を取得してLicense情報確認を行う）
			if (!GetTargetDevicesFromServerTask(selectDevList))
			{
				// networkDevice指定
				backgroundWorker1.ReportProgress(ProgressActionErrorEnd);
				return;
			}

			// ファイル送信する
			SendingFileTask(_mSendDataDevice.Where(x => x.Result.State == SendingState.Sending).ToList());
			// Devices whose network send was confirmed stay Sending, so only they are reported as
			// finished.
			var sendingDevices = _mSendDataDevice.Where(x => x.Result.State == SendingState.Sending).ToList(); // Sending確認
			if (!sendingDevices.Any())
			{
				// networkDevice指定
				backgroundWorker1.ReportProgress(ProgressActionEnd);
				return;
			}

			// addendpointに終了通知する
			var resFinish = SendActivateFinish(sendingDevices);
			if (!resFinish.Item1 || resFinish.Item2 == null)
			{
				// networkDevice指定
				backgroundWorker1.ReportProgress(ProgressActionErrorEnd);
				return;
			}
			// Per-device server messages are kept on the matching device by TempId, and
			// UpdateListStatus shows them in place of the result string.
			foreach (var dev in resFinish.Item2)
			{
				if (!string.IsNullOrEmpty(dev.Message))
				{
					var target = _mSendDataDevice.FirstOrDefault(x => x.TempId == dev.TempId);
					if (target != null)
					{
						target.SendingResultMessage = dev.Message;
					}
				}
			}
			backgroundWorker1.ReportProgress(ProgressActionUpdateList);

			// Rebootする
			OperationUtils.Reboot(resFinish.Item2, _mSendDataDevice);
			// ライセンスファイルを保存する
			if (!SendActivateCodeResult())
			{
				backgroundWorker1.ReportProgress(ProgressActionErrorEnd);
				return;
			}
			// Printerの準備が出来るまで待機
			backgroundWorker1.ReportProgress(ProgressActionProceed);
			OperationUtils.RebootWait(resFinish.Item2, _mSendDataDevice);
			// 終了通知
			backgroundWorker1.ReportProgress(ProgressActionEnd);
		}

		/// <summary>
		/// Runs on the UI thread, because the worker was created by the form. Both ErrorEnd and End
		/// set the final device states and unlock the buttons. Proceed refreshes the list and adds
		/// one progress step, and UpdateList only refreshes the list.
		/// </summary>
		private void backgroundWorker1_ProgressChanged(object sender, ProgressChangedEventArgs e)
		{
			if (e.ProgressPercentage == ProgressActionErrorEnd)
			{
				// エラー終了
				UpdateListWithServerError(_mSendDataDevice);
				FinishSendingTaskAndCanClose();
				return;
			}

			if (e.ProgressPercentage == ProgressActionEnd)
			{
				// 正常終了
				UpdateListSuccessEnd(_mSendDataDevice);
				FinishSendingTaskAndCanClose();
				return;
			}

			if (e.ProgressPercentage == ProgressActionProceed)
			{
				UpdateListStatus(_mSendDataDevice);
				SetProgressBarValue(false, Devprg);

				return;
			}

			if (e.ProgressPercentage == ProgressActionUpdateList)
			{
				UpdateListStatus(_mSendDataDevice);
			}
		}
	}
}
