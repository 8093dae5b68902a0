/*
 * Holds every known LsDevice in one process-wide instance, keyed by DeviceId. A
 * ConcurrentDictionary lets several threads add, replace, look up and remove entries without extra
 * locking. Adding a device whose DeviceId is already present replaces the stored entry. The whole
 * set can be dumped as CSV into the application log folder.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using LSManagementTool.Utilities;
using System.IO;

namespace LSManagementTool
{
    /// <summary>
    /// LsDevice クラスを管理するクラスです。
    /// シングルトンクラスです。
    /// </summary>
    public class LsDevicesManager
    {
        /// <summary>
        /// インスタンス取得
        /// </summary>
        public static LsDevicesManager Instance { get; } = new LsDevicesManager();

        /// <summary>
        /// ディバイスリスト
        /// </summary>
        private ConcurrentDictionary<string, LsDevice> _devices = new ConcurrentDictionary<string, LsDevice>();

        /// <summary>
        /// The private constructor leaves Instance as the only object of this class.
        /// </summary>
        private LsDevicesManager() { }

        /// <summary>
        /// 指定したディバイスを追加登録します。
        /// キーは LsDevice 登録IDです。
        /// キーが重複した場合は中身を置き換えます。
        /// </summary>
        /// <param name="device">追加登録するディバイス</param>
        public void AddOrUpdate(LsDevice device)
        {
            _AddOrUpdate(device);
        }

        /// <summary>
        /// 指定したディバイス配列を追加登録します。
        /// キーは LsDevice 登録IDです。
        /// キーが重複した場合は中身を置き換えます。
        /// </summary>
        /// <param name="devices">追加登録するディバイス</param>
        public void AddOrUpdate(List<LsDevice> devices)
        {
            // A null list throws before any device is stored. Within the list, later entries
            // replace earlier ones that share a DeviceId.
            devices.ForEach(_AddOrUpdate);
        }

        /// <summary>
        /// _AddOrUpdate の実処理です。
        /// 指定したディバイスを追加登録します。
        /// キーは LsDevice 登録IDです。
        /// キーが重複した場合は中身を置き換えます。
        /// </summary>
        /// <param name="device">追加登録するディバイス</param>
        private void _AddOrUpdate(LsDevice device)
        {
            // The indexer adds or overwrites in one step. A null DeviceId makes
            // ConcurrentDictionary throw ArgumentNullException.
            _devices[device.DeviceId] = device;
        }

        /// <summary>
        /// 登録しているディバイスを全て取得します。
        /// </summary>
        /// <returns>登録しているディバイスを全て格納した配列</returns>
        public List<LsDevice> GetAll()
        {
            // Returns a copy taken at call time, so later additions or removals do not change the
            // returned list.
            return _devices.Values.ToList();
        }

        /// <summary>
        /// 指定したキーの要素を取得し、valueに格納します。
        /// </summary>
        /// <param name="key">キー</param>
        /// <param name="dev">取得したディバイス</param>
        /// <returns>成否</returns>
        public bool GetValue(string key, out LsDevice dev)
        {
            // Checked here because TryGetValue throws on a null key; a null key is instead treated
            // as "not found".
            if (key is null)
            {
                dev = null;
                return false;
            }
            return _devices.TryGetValue(key, out dev);
        }

        /// <summary>ディバイスリストから指定したキーの要素を削除する。</summary>
        /// <param name="key">キー</param>
        public void Remove(string key)
        {
            try
            {
                // A missing key just makes TryRemove return false. A null key throws
                // ArgumentNullException, which is caught and logged below.
                _devices.TryRemove(key, out LsDevice _);
            }
            catch (Exception e)
            {
                LogTrace.TraceLog(e);
            }
        }

        /// <summary>全てのディバイスを削除する。</summary>
        public void Clear()
        {
            _devices.Clear();
        }

        /// <summary>ディバイス情報を指定したファイルに出力します。</summary>
        /// <param name="filename">出力するファイル名</param>
        public void SaveCsv(string filename)
        {
            // Creates the log folder first so that the StreamWriter does not fail on a missing
            // directory.
            DirectoryUtils.SafeCreateDirectory(AppInfo.GetAppLogFilePath());
            try
            {
                // The second argument, false, overwrites any existing file of the same name
                // instead of appending.
                using (StreamWriter sr = new StreamWriter(AppInfo.GetAppLogFilePath() + "\\" + filename, false, Encoding.UTF8))
                {
                    // 先頭にヘッダー行を書き込む
                    sr.WriteLine(LsDevice.GetCsvHeader());

                    // リストをループして値を CSV ファイルに書き込む
                    _devices
                        .Select(x => x.Value.ToCsvValue())
                        .ToList()
                        .ForEach(x => sr.WriteLine(x));
                }
            }
            catch (Exception e)
            {
                // Write errors are logged and not rethrown, so a partly written file may remain
                // and the caller is not told.
                LogTrace.TraceLog(e);
            }
        }

        /// <summary>
        /// Calls to this method, including evaluation of their arguments, are removed from builds
        /// without the DEBUG symbol.
        /// </summary>
        [Conditional("DEBUG")]
        public void SaveCsvDebug(string filename)
        {
            SaveCsv(filename);
        }
    }
}
