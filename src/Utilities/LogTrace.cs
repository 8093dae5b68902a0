/*
 * Writes timestamped trace messages through one TraceSource named by LogName, created on first
 * use. At that point its first FileLogTraceListener, among whatever listeners the source was
 * configured with, is pointed at an AppLog folder beside the executable. That listener writes
 * daily, appended, auto-flushed files capped by size. Every TraceLog overload funnels into the
 * four-argument one, and all are Conditional on TRACE, so calls to them vanish from builds without
 * that symbol.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using Microsoft.VisualBasic.Logging;

namespace LSManagementTool.Utilities {
  /// <summary>
  ///   ログを出力するためのロジック
  /// </summary>
  public static class LogTrace {
    /// <summary>
    /// Holds only the sign, computed once when the class is first used; TraceLog joins it with the
    /// offset's hours and minutes.
    /// </summary>
    private static readonly string UtcOffset;

    // ログを取得するディレクトリパス
    private static string LogFilePath {
      get { return Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\AppLog"; }
    }

    // ログファイルの名称
    private static string LogName = "LM";

    // インスタンスローカル変数（リスナー処理が絡まないようにするため，lockは使わない）
    private static TraceSource _instanceInternal;

    /// <summary>
    ///   ログファイルの最大サイズ（100 MB）
    /// </summary>
    private const int LogMaxFileSize = 100000000;

    /// <summary>
    ///   UTC オフセットを出力するかどうか
    /// </summary>
    public static bool UseTimeOffset { get; set; } = false;

    // コンストラクタ
    static LogTrace() {
      var zero = new TimeSpan(0, 0, 0);
      UtcOffset = DateTimeOffset.Now.Offset >= zero ? "+" : "-";
    }

    private static TraceSource InstanceLibrary {
      get {
        // The source is created and configured on the first call only; later calls reuse the same
        // instance.
        if (_instanceInternal != null) return _instanceInternal;
        _instanceInternal = new TraceSource(LogName);
        SetListener(_instanceInternal, LogName);
        return _instanceInternal;
      }
    }

    /// <summary>
    ///   ログ出力処理
    /// </summary>
    /// <param name="o"></param>
    [ConditionalAttribute("TRACE")]
    public static void TraceLog(object o) {
      // A null object is logged as an empty message.
      TraceLog(TraceEventType.Verbose, 0, o != null ? o.ToString() : "");
    }


    /// <summary>
    ///   ログ出力処理
    /// </summary>
    /// <param name="msg"></param>
    [ConditionalAttribute("TRACE")]
    public static void TraceLog(string msg) {
      TraceLog(TraceEventType.Verbose, 0, msg);
    }

    /// <summary>
    ///   ログ出力処理
    /// </summary>
    /// <param name="traceType"></param>
    /// <param name="msg"></param>
    [ConditionalAttribute("TRACE")]
    public static void TraceLog(TraceEventType traceType, string msg) {
      TraceLog(traceType, 0, msg);
    }

    /// <summary>
    ///   ログ出力処理
    /// </summary>
    /// <param name="traceType"></param>
    /// <param name="eventid"></param>
    /// <param name="msg"></param>
    [Conditional("TRACE")]
    public static void TraceLog(TraceEventType traceType, int eventid, string msg) {
      if (UseTimeOffset) {
        // The TimeSpan "hh\:mm" format prints no sign, so UtcOffset supplies it: an offset of
        // minus five hours appears as "-05:00" after the millisecond timestamp.
        InstanceLibrary.TraceEvent(traceType, eventid, string.Format("[{0}]\t{1}",
          DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss.fff ") + UtcOffset + DateTimeOffset.Now.Offset.ToString("hh\\:mm"),
          msg));
        return;
      }
      InstanceLibrary.TraceEvent(traceType, eventid,
        string.Format("[{0:yyyy/MM/dd HH:mm:ss.fff}]\t{1}", DateTime.Now, msg));
    }

    private static void SetListener(TraceSource instance, string logName) {
      foreach (TraceListener listener in instance.Listeners) {
        // Only the first FileLogTraceListener is set up, because the loop returns after
        // configuring it; other listeners keep their configured settings, and if there is none of
        // this type no file settings change.
        if (!(listener is FileLogTraceListener)) continue;
        var fileLogTraceListener = listener as FileLogTraceListener;
        fileLogTraceListener.Location = LogFileLocation.Custom;
        fileLogTraceListener.CustomLocation = LogFilePath;
        fileLogTraceListener.BaseFileName = logName;
        fileLogTraceListener.Append = true;
        fileLogTraceListener.AutoFlush = true;
        fileLogTraceListener.LogFileCreationSchedule = LogFileCreationScheduleOption.Daily;
        fileLogTraceListener.MaxFileSize = LogMaxFileSize;
        return;
      }
    }
  }
}
