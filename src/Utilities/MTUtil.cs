/*
 * Builds file paths beside the executable, validates and counts IPv4 targets, and keeps per-user
 * proxy settings in the registry. RegProxyUtil loads and saves those settings under HKEY_USERS.
 * The password goes through SecurityUtil, which protects it with the Windows data protection API
 * for the current user and stores it as Base64. Loading validates every value, and when any check
 * fails it resets the stored key to automatic mode, so the same values are not read again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace LSManagementTool.Utilities {
  /// <summary>
  /// Every path is built by plain concatenation with backslashes onto the folder of the executing
  /// assembly, so the userLog files share one directory and AppLog matches the folder LogTrace
  /// writes to.
  /// </summary>
  public static class AppInfo {
    private const string DefaultFilePath = "userLog";
    private const string AppLogPath = "AppLog";
    public const string ExportFileName = "LightSolution_DeviceList";
    public const string DefaultLogFileName = "LightSolution_ActivateResults.csv";
    private const string ErrorCodeFileName = "license_code_error_log.csv";
    private const string ErrorMachineFileName = "machine_error_log.csv";
    public const string RecoveryResultLogFileName = "RecoveryResult.csv";

    private static string GetExeDirectory() {
      return Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
    }

    public static string GetUserLogPath() {
      return GetExeDirectory() + "\\" + DefaultFilePath;
    }

    public static string GetCodeErrorFilePath() {
      return GetExeDirectory() + "\\" + DefaultFilePath + "\\" + ErrorCodeFileName;
    }

    public static string GetDeviceErrorFilePath() {
      return GetExeDirectory() + "\\" + DefaultFilePath + "\\" + ErrorMachineFileName;
    }

    public static string GetRecoveryResultFilePath() {
      return GetExeDirectory() + "\\" + DefaultFilePath + "\\" + RecoveryResultLogFileName;
    }

    public static string GetAppLogFilePath() {
      return GetExeDirectory() + "\\" + AppLogPath;
    }
  }

  public static class IpUtil {
    // IP-Address regular expression
    private const string RegIpv4Address =
      @"^(\d|[01]?\d\d|2[0-4]\d|25[0-5])\." +
      @"(\d|[01]?\d\d|2[0-4]\d|25[0-5])\." +
      @"(\d|[01]?\d\d|2[0-4]\d|25[0-5])\." +
      @"(\d|[01]?\d\d|2[0-4]\d|25[0-5])$";

    /// <summary>
    /// Each octet must be 0 to 255, written with one to three digits. Leading zeros such as "010"
    /// pass, while "256" or a fifth octet fails.
    /// </summary>
    public static bool IPv4Address_ValidCheck(string ipaddress) {
      return Regex.IsMatch(ipaddress, RegIpv4Address);
    }

    private static uint IpAddressToInt(string ipAddress) {
      return BitConverter.ToUInt32(ipAddress.Split('.').Select(sub => Convert.ToByte(sub)).Reverse().ToArray(), 0);
    }

    public static bool IPRange_ValidCheck(string addressFrom, string addressTo) {
      var isValidRange = false;
      var numberFrom = IpAddressToInt(addressFrom);
      var numberTo = IpAddressToInt(addressTo);
      // Equal endpoints count as a valid one-address range.
      if (numberFrom <= numberTo) {
        isValidRange = true;
      }
      return isValidRange;
    }

    /// <summary>
    /// Counts distinct targets. A "from-to" entry expands to every address in between, and any
    /// other entry counts once if it is 1 to 32 printable ASCII characters; repeats are counted
    /// once.
    /// </summary>
    public static int GetIpRangeCount(IEnumerable<string> listIpaddress) {
      List<string> lstip = new List<string>();

      foreach (var element in listIpaddress) {
        // If IP range contains, will add range IP addresses.
        // IPv4 Range: x.x.x.x ~ x.x.x.x
        if (element.Contains("-")) {
          // Splits at the first hyphen only; if either end fails the IPv4 check, the whole entry
          // is dropped.
          var indexHypen = element.IndexOf("-", StringComparison.Ordinal);
          // From ip
          var addressFrom = element.Substring(0, indexHypen);
          if (!IPv4Address_ValidCheck(addressFrom)) {
            continue;
          }
          // To ip
          var addressTo = element.Substring(indexHypen + 1);
          if (!IPv4Address_ValidCheck(addressTo)) {
            continue;
          }

          // Convert IP addresses to number.
          var number = IpAddressToInt(addressFrom);
          var lastPart = IpAddressToInt(addressTo);
          while (true) {
            // Convert number to IP addresses.
            var byteValue = BitConverter.GetBytes(number);
            // Reverses BitConverter's little-endian bytes back to dotted order, giving the same
            // text form as a typed address but without leading zeros.
            var lastIpString = string.Join(".", byteValue.Select(x => x.ToString()).Reverse().ToArray());

            if (!lstip.Contains(lastIpString)) {
              lstip.Add(lastIpString);
            }
            // Break out of loop, if reach the max.
            if (number >= lastPart || lstip.Count >= (SpecifiedDeviceMaxCount + 1)) {
              break;
            }
            number++;
          }
          continue;
        }

        if ((lstip.Contains(element))) continue;
        const string pattern = @"^[\x20-\x7E]{1,32}$";
        // Accepts names such as host names as well as plain addresses; text with control or
        // non-ASCII characters, or longer than 32, is ignored.
        if (Regex.IsMatch(element, pattern)) {
          lstip.Add(element);
        }
      }

      return lstip.Count;
    }

    // IPv4 Port Count on Express license
    public const int SpecifiedDeviceMaxCount = 256;
  }

  public static class RegProxyUtil {
    #region Methods

    /// <summary>
    /// Any exception while reading returns defaults without clearing the key, whereas values that
    /// only fail validation fall through to DeleteRegistryKey below.
    /// </summary>
    public static ProxySettings LoadRegProxySettings() {
        RegistryKey regKeyProxy = Registry.Users.OpenSubKey(RegPathProxy);
        if (regKeyProxy == null) {
            return new ProxySettings();
        }
        try {
            string modeValue = (string)regKeyProxy.GetValue(RegItemMode, string.Empty);
            string serverValue = (string)regKeyProxy.GetValue(RegItemServer, string.Empty);
            // The cast needs a DWORD value, which SaveRegProxySettings writes by passing an int;
            // any other value kind throws and is handled by the catch.
            int portValue = (int)regKeyProxy.GetValue(RegItemPort, 0);
            string userValue = (string)regKeyProxy.GetValue(RegItemUser, string.Empty);
            string passwordValue = (string)regKeyProxy.GetValue(RegItemPasswrod, string.Empty);


            Tuple<bool, ProxySettings.Mode> pMode = GetProxyMode(modeValue);
            // A password that cannot be decrypted comes back empty, and an empty password still
            // passes IsValidPassword.
            string password = SecurityUtil.DecryptData(passwordValue);

            if (pMode.Item1 && IsValidPort(portValue) && IsValidServer(serverValue) && IsValidUser(userValue) && IsValidPassword(password)) {
                return new ProxySettings {
                    mode = pMode.Item2,
                    server = serverValue,
                    port = portValue,
                    user = userValue,
                    password = password
                };
            }
        } catch (Exception exception) {
            LogTrace.TraceLog(exception);
            return new ProxySettings();
        } finally {
            regKeyProxy.Close();
        }

        // Reached only when the key exists but a value fails its check, for example mode "Proxy"
        // or port 0; the key is reset so the next load does not hit the same values.
        DeleteRegistryKey();

        return new ProxySettings();
    }

    public static void SaveRegProxySettings(ProxySettings proxy) {
      RegistryKey regKeyProxy = null;
      try {
        // Opens the existing key for writing, or creates it; errors are logged and swallowed, so
        // the caller gets no sign of a failed save.
        regKeyProxy = IsSubKeyExist(RegPathProxy) ? Registry.Users.OpenSubKey(RegPathProxy, true) : Registry.Users.CreateSubKey(RegPathProxy);
        if (regKeyProxy == null) return;
        var encryptedPassword = SecurityUtil.EncryptData(proxy.password);
        // Mode is stored as the text Auto or Manual, the forms GetProxyMode accepts when loading.
        regKeyProxy.SetValue(RegItemMode, proxy.mode == ProxySettings.Mode.auto ? ModeValueAuto : ModeValueManual);
        regKeyProxy.SetValue(RegItemServer, proxy.server);
        regKeyProxy.SetValue(RegItemPort, proxy.port);
        regKeyProxy.SetValue(RegItemUser, proxy.user);
        regKeyProxy.SetValue(RegItemPasswrod, encryptedPassword);
      } catch (Exception exception) {
        LogTrace.TraceLog(exception);
      } finally {
        if (regKeyProxy != null) {
          regKeyProxy.Close();
        }
      }
    }

    #region Private Methods

    /// <summary>
    /// Keeps the key itself, sets mode to Auto and removes the other four values; values that are
    /// already missing are ignored because DeleteValue is called with false.
    /// </summary>
    private static void DeleteRegistryKey() {
      RegistryKey regKeyProxy = Registry.Users.OpenSubKey(RegPathProxy, true);
      if (regKeyProxy == null) return;

      try {
        regKeyProxy.SetValue(RegItemMode, ModeValueAuto);
        regKeyProxy.DeleteValue(RegItemServer, false);
        regKeyProxy.DeleteValue(RegItemPort, false);
        regKeyProxy.DeleteValue(RegItemUser, false);
        regKeyProxy.DeleteValue(RegItemPasswrod, false);
      } catch (Exception exception) {
        LogTrace.TraceLog(exception);
      } finally {
        regKeyProxy.Close();
      }
    }

    private static bool IsSubKeyExist(string subKey) {
      if (String.IsNullOrEmpty(subKey)) return false;
      RegistryKey regKey = Registry.Users.OpenSubKey(subKey);
      if (regKey == null) return false;
      regKey.Close();
      return true;
    }

    public static bool IsValidPort(int port) {
      return port >= MinPortNumber && port <= MaxPortNumber;
    }

    private static bool IsValidServer(string server) {
      return !((server.Length <= 0) || (server.Length > MaxProxyServer));
    }

    private static bool IsValidUser(string user) {
      return !((IsExistUnicode(user)) || (user.Length < 0) || (user.Length > MaxProxyUserAndPassword));
    }

    private static bool IsValidPassword(string password) {
      return !((IsExistUnicode(password)) || (password.Length < 0) || (password.Length > MaxProxyUserAndPassword));
    }

    /// <summary>
    /// Compares the character count with the byte count under Encoding.Default. "abc" gives 3 and
    /// 3, so the result is false, while a character encoded as two bytes makes the counts differ
    /// and returns true. An empty string returns false.
    /// </summary>
    private static bool IsExistUnicode(string strInput) {
      int strCount = strInput.Length;

      if (strCount == 0) {
        return false;
      }
      int strByteCount = System.Text.Encoding.Default.GetBytes(strInput).Length;
      return !(strCount == strByteCount);
    }

    private static Tuple<bool, ProxySettings.Mode> GetProxyMode(string mode) {
      var isSuccess = true;
      var proxyMode = ProxySettings.Mode.auto;
      // The comparison is ordinal and ignores case: "auto" maps to auto and "MANUAL" to manual.
      // Anything else, including the empty default, returns false with auto as the mode.
      switch (string.Compare(mode, ModeValueAuto, StringComparison.OrdinalIgnoreCase)) {
        case 0:
          proxyMode = ProxySettings.Mode.auto;
          break;
        default:
          switch (string.Compare(mode, ModeValueManual, StringComparison.OrdinalIgnoreCase)) {
            case 0:
              proxyMode = ProxySettings.Mode.manual;
              break;
            default:
              isSuccess = false;
              break;
          }
          break;
      }
      return new Tuple<bool, ProxySettings.Mode>(isSuccess, proxyMode);
    }

    #endregion Private Methods

    #endregion Methods

    #region Fields

    /// <summary>
    /// Keyed by the current user's SID under HKEY_USERS, so each Windows account keeps its own
    /// settings. Where no SID can be had (Mono throws NotImplementedException) the user name
    /// stands in for it.
    /// </summary>
    public static readonly string RegPathProxy = string.Format("{0}\\SOFTWARE\\ExampleVendor\\SoftwareLicenseManagementTool",
      new Func<object>(() => { try { return (object)WindowsIdentity.GetCurrent().User ?? Environment.UserName; } catch (Exception) { return Environment.UserName; } })());

    // レジストリ位置
    public const string RegRoot = @"HKEY_USERS\";
    public const int DefaultPort = 8080;

    // HKEY_USERS\[ユーザID]\SOFTWARE\ExampleVendor\SoftwareLicenseManagementTool\

    // 値の名前
    private const string RegItemMode = @"ProxyMode";
    /// <summary>
    /// These value names are shared by load, save and reset, so renaming one leaves the old stored
    /// values unread.
    /// </summary>
    private const string RegItemServer = @"ProxyServer";
    private const string RegItemPort = @"ProxyPort";
    private const string RegItemUser = @"ProxyUser";
    private const string RegItemPasswrod = @"ProxyPassword";

    // 値
    private const string ModeValueAuto = @"Auto";
    private const string ModeValueManual = @"Manual";

        // 入力制限文字
        private const int MaxProxyServer = 80;
        /// <summary>
        /// Limits are counted in characters; user and password share the 32-character cap and may
        /// be empty.
        /// </summary>
        private const int MaxProxyUserAndPassword = 32;
        private const int MinPortNumber = 1;
        private const int MaxPortNumber = 65535;

        #endregion Fields
    }

  public static class SecurityUtil {
    /// <summary>
    /// EncryptData and DecryptData must use the same bytes. Data protected with one entropy value
    /// cannot be unprotected with another, so changing it makes stored passwords decrypt to empty.
    /// </summary>
    private static readonly byte[] AditionalEntropy = Encoding.UTF8.GetBytes("ENTROPY_PLACEHOLDER");
    public static string EncryptData(string password) {
      if (string.IsNullOrEmpty(password)) return string.Empty;
      try {
        // CurrentUser scope ties the result to the Windows account, so another user cannot decrypt
        // it; Base64 lets it be stored as a registry string.
        var bytes = ProtectedData.Protect(Encoding.UTF8.GetBytes(password), AditionalEntropy,
          DataProtectionScope.CurrentUser);
        return Convert.ToBase64String(bytes);
      } catch (CryptographicException exception) {
        LogTrace.TraceLog(exception);
      }
      return string.Empty;
    }

    /// <summary>
    /// Null or empty input and a CryptographicException both give an empty string.
    /// </summary>
    public static string DecryptData(string encryptedData) {
      if (string.IsNullOrEmpty(encryptedData)) return string.Empty;
      try {
        var bytes = ProtectedData.Unprotect(Convert.FromBase64String(encryptedData), AditionalEntropy,
          DataProtectionScope.CurrentUser);
        return Encoding.UTF8.GetString(bytes);
      } catch (CryptographicException exception) {
        LogTrace.TraceLog(exception);
      }
      return string.Empty;
    }
  }
}
