/*
 * Declares the native entry points this program calls, grouped by library: INI file reads from
 * KERNEL32, printer port calls from a DLL under a relative bin path, spooler job and write calls
 * from winspool.drv, SNMP helpers from a second bin-relative DLL, an app-ID setter from shell32,
 * and window restore and foreground calls from user32. The nested DocInfo1 class and Oiddata
 * struct are the managed layouts that some of these calls marshal. DocInfo1 goes to
 * StartDocPrinter as a pointer to a sequential block of three ANSI string pointers. Oiddata is
 * passed by reference to SetOidMess and GetValuesEx as a flat block holding a 512-byte OID text, a
 * 256-byte value area, an integer and a type code. SwRestore is the Win32 restore command value
 * used with ShowWindowAsync.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using System.Text;

namespace LSManagementTool.Wrapper
{
    /// <summary>ネイティブメソッドを定義します。</summary>
    internal static class NativeMethods
    {
        #region KERNEL32.DLL

        /// <summary>ウィンドウを復元するコマンド値</summary>
        public const int SwRestore = 9;

        /// <summary>Iniファイルへのアクセス</summary>
        /// <param name="lpAppName">Section</param>
        /// <param name="lpKeyName">Key</param>
        /// <param name="lpDefault">Default</param>
        /// <param name="lpReturnedString">Data</param>
        /// <param name="nSize">I/O Buffer size</param>
        /// <param name="lpFileName">ini file</param>
        /// <returns>writed size</returns>
        [DllImport(
            "KERNEL32.DLL",
            BestFitMapping = false, ThrowOnUnmappableChar = true)]
        public static extern uint GetPrivateProfileString(
            string lpAppName, string lpKeyName,
            string lpDefault, StringBuilder lpReturnedString,
            uint nSize, string lpFileName);

        /// <summary>Iniファイルへのアクセス</summary>
        /// <param name="lpAppName">Section</param>
        /// <param name="lpKeyName">Key</param>
        /// <param name="nDefault">Default</param>
        /// <param name="lpFileName">ini file</param>
        /// <returns>取得した値</returns>
        [DllImport(
            "KERNEL32.DLL",
            BestFitMapping = false, ThrowOnUnmappableChar = true)]
        public static extern uint GetPrivateProfileInt(
            string lpAppName, string lpKeyName,
            int nDefault, string lpFileName);
        #endregion
        #region BRLM03A.DLL

        /// <summary>プリンタを開きます。</summary>
        /// <param name="pPrinterName">プリンタ名</param>
        /// <param name="pjl">PJLコマンド</param>
        /// <param name="pjlsize">PJLコマンドのサイズ</param>
        /// <returns>ポートハンドル</returns>
        [DllImport(
            "bin\\brlm03a.dll",
            CharSet = CharSet.Ansi, SetLastError = true,
            BestFitMapping = false, ThrowOnUnmappableChar = true)]
        public static extern IntPtr brOpenLMPrinter(
            string pPrinterName, Byte[] pjl, uint pjlsize);

        /// <summary>プリンタのポートを取得します。</summary>
        /// <param name="hPort">ポート</param>
        /// <param name="priority">優先度</param>
        /// <returns>成功時：true 失敗時：false</returns>
        [DllImport(
            "bin\\brlm03a.dll",
            CharSet = CharSet.Ansi, SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool brGetLMPort(IntPtr hPort, uint priority);

        /// <summary>プリンタからの応答を受け取ります。</summary>
        /// <param name="hPort">現在送受信を行うポート</param>
        /// <param name="pBuf">受信バッファ</param>
        /// <param name="dwSize">バッファの大きさ</param>
        /// <param name="dwRead">受信したバイト数</param>
        /// <returns>成功時：true 失敗時：false</returns>
        [DllImport(
            "bin\\brlm03a.dll",
            CharSet = CharSet.Ansi, SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool brReadPort(IntPtr hPort, Byte[] pBuf, 
            uint dwSize, out uint dwRead);

        /// <summary>プリンタのポートを解放します。</summary>
        /// <param name="hPort">解放するポート</param>
        /// <returns>ポートハンドル</returns>
        [DllImport(
            "bin\\brlm03a.dll",
            CharSet = CharSet.Ansi, SetLastError = true)]
        public static extern IntPtr brReleaseLMPort(IntPtr hPort);

        /// <summary>プリンタポートを閉じます。</summary>
        /// <param name="hPort">閉じるポート</param>
        /// <returns>成功時：true 失敗時：false</returns>
        [DllImport(
            "bin\\brlm03a.dll",
            CharSet = CharSet.Ansi, SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern Boolean brCloseLMPrinter(IntPtr hPort);

        #endregion
        #region WINSPOOL.DRV

        /// <summary>デバイスへの読み書きが出来るハンドルを取得します。</summary>
        /// <param name="pPrinterName">プリンタ、ポート名</param>
        /// <param name="hPrinter">デバイスへの読み書きハンドル</param>
        /// <param name="pDefault">デフォルト設定</param>
        /// <returns>成功時：true 失敗時：false</returns>
        [DllImport(
            "winspool.drv",
            SetLastError = true,
            BestFitMapping = false, ThrowOnUnmappableChar = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool OpenPrinter(
            string pPrinterName, out IntPtr hPrinter, IntPtr pDefault);

        /// <summary>OpenPrinter で取得したプリンタハンドルを閉じます。</summary>
        /// <param name="hPrinter">プリンタのハンドル</param>
        /// <returns>成功時：true 失敗時：false</returns>
        [DllImport(
            "winspool.drv",
            SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool ClosePrinter(IntPtr hPrinter);

        /// <summary>プリンタにデータを書き込みます。</summary>
        /// <param name="hPrinter">プリンタのハンドル</param>
        /// <param name="pBytes">印刷するデータ</param>
        /// <param name="dwCount">印刷するデータのサイズ</param>
        /// <param name="dwWritten">
        /// プリンタに書き込まれたデータのサイズ
        /// </param>
        /// <returns>成功時：true 失敗時：false</returns>
        [DllImport(
            "winspool.drv",
            SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool WritePrinter(
            IntPtr hPrinter, IntPtr pBytes, int dwCount, out int dwWritten);

        /// <summary>
        ///    指定したプリンタに対して印刷ジョブを開始します。
        /// </summary>
        /// <param name="hPrinter">プリンタのハンドル</param>
        /// <param name="level">DocInfo1デフォルト1を使用。</param>
        /// <param name="di">(DocInfo1)ドキュメント情報</param>
        /// <returns>印刷ジョブの識別値</returns>
        [SuppressMessage("Microsoft.Globalization", 
            "CA2101:SpecifyMarshalingForPInvokeStringArguments",
            MessageId = "DocInfo1.pOutputFile")]
        [SuppressMessage("Microsoft.Globalization", 
            "CA2101:SpecifyMarshalingForPInvokeStringArguments",
            MessageId = "DocInfo1.pDocName")]
        [SuppressMessage("Microsoft.Globalization", 
            "CA2101:SpecifyMarshalingForPInvokeStringArguments", 
            MessageId = "DocInfo1.pDataType")]
        [DllImport(
            "winspool.drv",
            SetLastError = true,
            BestFitMapping = false, ThrowOnUnmappableChar = true)]
        public static extern UInt32 StartDocPrinter(
            IntPtr hPrinter, int level,
            [In, MarshalAs(UnmanagedType.LPStruct)] DocInfo1 di);

        /// <summary>印刷ジョブを終了します。</summary>
        /// <param name="hPrinter">
        /// クライアント アプリケーションのプリンタへのハンドル
        /// </param>
        /// <returns>成功時：true 失敗時：false</returns>
        [DllImport(
            "winspool.drv",
            SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool EndDocPrinter(IntPtr hPrinter);
        #endregion
        #region BRMUSNMP.DLL
        /// <summary>WindowsSockets(WinSock)の開始処理を行います。</summary>
        [DllImport("bin\\BrMuSNMP.dll")]
        public static extern bool WinsockStart();

        /// <summary>WinSockの終了処理を行います。</summary>
        [DllImport("bin\\BrMuSNMP.dll")]
        public static extern void WinsockClose();

        /// <summary>function Init</summary>
        /// <param name="community">コミュニティ名</param>
        /// <param name="operation">operation flag</param>
        /// <param name="af">IPｱﾄﾞﾚｽﾌｧﾐﾘ( ipv4 or ipv6 )</param>
        /// <param name="req">request id</param>
        /// <param name="ptr">SNMPポインター</param>
        [DllImport(
            "bin\\BrMuSNMP.dll", CallingConvention = CallingConvention.Cdecl,
            BestFitMapping = false, ThrowOnUnmappableChar = true)]
        public static extern void Init(
            string community, uint operation, int af, uint req, out IntPtr ptr);

        /// <summary>function SetAddress</summary>
        /// <param name="addr">装置のアドレス</param>
        /// <param name="ptr">SNMPポインター</param>
        [DllImport(
            "bin\\BrMuSNMP.dll", CallingConvention = CallingConvention.Cdecl,
            BestFitMapping = false, ThrowOnUnmappableChar = true)]
        public static extern void SetAddress(string addr, IntPtr ptr);

        /// <summary>function SetOidMess</summary>
        /// <param name="poiddata">OIDメッセージVarBind Data</param>
        /// <param name="len">変数の数</param>
        /// <param name="ptr">SNMPポインター</param>
        /// <returns>True成功　False失敗</returns>
        [DllImport(
            "bin\\BrMuSNMP.dll", CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool SetOidMess(ref Oiddata poiddata, int len, IntPtr ptr);

        ///<summary>function Load</summary>
        ///<param name="ptr">SNMPポインター</param>
        [DllImport(
            "bin\\BrMuSNMP.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int Load(IntPtr ptr);

        /// <summary>function GetValuesEx</summary>
        /// <param name="oiddata">OIDデータ</param>
        /// <param name="arraylen">変数の数</param>
        /// <param name="ptr">SNMPポインター</param>
        /// <returns>True成功　False失敗</returns>
        [DllImport(
            "bin\\BrMuSNMP.dll", CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool GetValuesEx(ref Oiddata oiddata, int arraylen, IntPtr ptr);

        ///<summary>function Quit</summary>
        ///<param name="ptr">SNMPポインター</param>
        [DllImport(
            "bin\\BrMuSNMP.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void Quit(IntPtr ptr);

        ///<summary>function SetWaitTime</summary>
        ///<param name="nSec">number of seconds</param>
        ///<param name="nMSec">ミリ秒</param>
        ///<param name="ptr">SNMPポインター</param>
        [DllImport(
            "bin\\BrMuSNMP.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void SetWaitTime(int nSec, int nMSec, IntPtr ptr);
        #endregion
        #region SHELL32.DLL

        /// <summary>アプリケーションに特定のＩＤを設定します。</summary>
        /// <param name="appid">アプリケーションのＩＤ</param>
        /// <returns>成功時：0 失敗時：エラーコード</returns>
        [DllImport(
            "shell32.dll")]
        [return: MarshalAs(UnmanagedType.I4)]
        public static extern int SetCurrentProcessExplicitAppUserModelID(
            [MarshalAs(UnmanagedType.LPWStr)] string appid);
        #endregion
        #region その他
        /// <summary>指定したウィンドウを前面に表示する。</summary>
        /// <param name="hWnd">ウィンドウのハンドル</param>
        /// <returns>成功時:true 失敗時:false</returns>
        [DllImport(
            "user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern Boolean SetForegroundWindow(IntPtr hWnd);

        /// <summary>指定したコマンドによりウィンドウの表示状態を非同期に設定する。</summary>
        /// <param name="hWnd">ウィンドウのハンドル</param>
        /// <param name="nCmdShow">ウィンドウの状態を制御する値</param>
        /// <returns>操作を開始できた場合：true</returns>
        [DllImport(
            "user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern Boolean ShowWindowAsync(
            IntPtr hWnd, int nCmdShow);

        /// <summary>ウィンドウが最小化されたか取得します</summary>
        /// <param name="hWnd">ウィンドウのハンドル</param>
        /// <returns>最小化時：true</returns>
        [DllImport(
            "user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern Boolean IsIconic(IntPtr hWnd);
        #endregion

        #region ネイティブメソッドで使用するクラス
        /// <summary>プリンタに情報(DocInfo1)を渡す際に利用するクラス</summary>
        [StructLayout(LayoutKind.Sequential)]
        public class DocInfo1
        {
            /// <summary>ドキュメント名</summary>
            [MarshalAs(UnmanagedType.LPStr)]
            public string pDocName;

            /// <summary>出力ファイル</summary>
            [MarshalAs(UnmanagedType.LPStr)]
            public string pOutputFile;

            /// <summary>データ型</summary>
            [MarshalAs(UnmanagedType.LPStr)]
            public string pDataType;
        }

        /// <summary>SNMPのOIDデータ</summary>
        public struct Oiddata
        {
            /// <summary>Oid数値</summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 512)]
            readonly private Byte[] oid;

            /// <summary>Oid値</summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 256)]
            public readonly Byte[] byteval;

            /// <summary>Oid整数型の値</summary>
            public int integer;

            /// <summary>値の型</summary>
            public readonly int messtype;

            /// <summary>Null型初期化</summary>
            /// <param name="oidstr">OID文字列</param>
            public Oiddata(string oidstr)
            {
                // Both arrays are allocated at exactly their SizeConst lengths, because ByValArray
                // marshals a fixed-size inline block of 512 and 256 bytes. Before a struct
                // constructor may call an instance method such as SetOid, it must assign every
                // field. That is why each constructor sets all four fields first. A
                // default(Oiddata) made without a constructor has null arrays instead.
                oid = new Byte[512];
                byteval = new Byte[256];
                integer = 0;
                // A Null-typed entry carries no value. It leaves integer at 0 and byteval all
                // zero. The enum is stored as its int value, 5, so the native side receives a
                // plain integer type code.
                messtype = (int)SnmpValType.Null;
                this.SetOid(oidstr);
            }

            /// <summary>OCT型初期化</summary>
            /// <param name="oidstr">OID文字列</param>
            /// <param name="bin">入力値</param>
            public Oiddata(string oidstr, byte[] bin)
            {
                oid = new Byte[512];
                byteval = new Byte[256];
                // For octet-string entries, integer holds the byte length of the value, not a
                // number. SetBytes assigns the same length again. A null bin throws
                // NullReferenceException here, before any copy. Example: a 10-byte bin gives
                // integer 10, messtype 4, and byteval[0..9] filled with bytes 10 to 255 left at
                // zero.
                integer = bin.Length;
                messtype = (int)SnmpValType.OctStr;
                this.SetOid(oidstr);
                // The OID is written before the value bytes. The two writes touch separate arrays,
                // so their order does not change the result. The copy throws once bin exceeds 256
                // bytes.
                this.SetBytes(bin);
            }

            /// <summary>Int型初期化</summary>
            /// <param name="oidstr">OID文字列</param>
            /// <param name="valint">整数値</param>
            public Oiddata(string oidstr, int valint)
            {
                oid = new Byte[512];
                byteval = new Byte[256];
                // For an integer-typed entry the number itself goes in integer, and byteval stays
                // all zero. The type code stored is 2, SnmpInt's value.
                integer = valint;
                messtype = (int)SnmpValType.SnmpInt;
                // No SetBytes call is made here, so the value area carries nothing and only
                // integer holds the value.
                this.SetOid(oidstr);
            }

            /// <summary>oidをbyte配列に設置</summary>
            /// <param name="oidstr">文字列のoid</param>
            private void SetOid(string oidstr)
            {
                // The OID string is converted to ASCII and copied into oid from index 0. Any
                // character outside ASCII becomes '?'. Bytes after the text keep their zero from
                // allocation, so text shorter than 512 bytes is followed by a zero byte, which a
                // native reader can treat as a terminator. Example: an 11-character OID fills
                // oid[0..10] and leaves oid[11] zero. Text of exactly 512 characters fills the
                // array with no zero after it. Longer text makes Array.Copy throw
                // ArgumentException, and a null string throws ArgumentNullException from GetBytes.
                // The string is encoded twice: once for the source and once for the length.
                Array.Copy(
                    Encoding.ASCII.GetBytes(oidstr), oid,
                    Encoding.ASCII.GetBytes(oidstr).Length);
            }

            /// <summary>バイト配列をセットする</summary>
            /// <param name="bin">バイト配列</param>
            private void SetBytes(byte[] bin)
            {
                // The value length is recorded in integer so the native side knows how many bytes
                // of the 256-byte byteval are meaningful. For OctStr entries, integer is therefore
                // a count rather than a numeric value.
                integer = bin.Length;
                // The copy starts at byteval[0] and writes only bin.Length bytes. Bytes past that
                // point keep whatever they held before, which is zero for a freshly constructed
                // entry. Input longer than 256 bytes throws ArgumentException, and an empty array
                // copies nothing and sets integer to 0.
                Array.Copy(bin, byteval, bin.Length);
            }

            /// <summary>文字列をセットする</summary>
            /// <param name="str">文字列</param>
            private void SetString(string str)
            {
                // Encoding.Default turns the text into bytes in the process's default encoding:
                // the system ANSI code page on .NET Framework, UTF-8 on .NET Core and later. The
                // byte count can therefore exceed the character count for non-ASCII text. SetBytes
                // records bytes, not characters, so the stored length always matches what was
                // copied.
                byte[] b = Encoding.Default.GetBytes(str);
                // Text that encodes to more than 256 bytes overflows byteval and throws from the
                // copy in SetBytes.
                this.SetBytes(b);
            }
        }

        /// <summary>SNMPのバリバインドで利用する値の型</summary>
        public enum SnmpValType
        {
            /// <summary>bool</summary>
            SnmpBool = 1,

            /// <summary>int</summary>
            SnmpInt,

            /// <summary>OCT</summary>
            OctStr = 4,

            /// <summary>ip</summary>
            IpAddress = 64,

            /// <summary>null</summary>
            Null = 5
        }
        #endregion
    }
}
