using System;
using System.Security.Cryptography;
using System.Text;
using LSManagementTool.Wrapper;

namespace LSManagementTool {
    /// <summary>
    /// Changes a device password over SNMP. Plain, hash-based or password-based encryption is
    /// picked from what the device reports.
    /// </summary>
    internal class PasswordChallengeResponse {

        private enum PassChangeMethod {
            NoEnc,
            PassHashEnc,
            PassEnc
        };

        // PML
        private const String OidBrDeviceNegotiationEncryptVer = "1.3.6.1.4.1.2435.2.4.3.2435.5.100.1.1.0";
        private const String OidBrDeviceNegotiationPasswordChangeVer = "1.3.6.1.4.1.2435.2.4.3.2435.5.100.1.3.0";
        private const String OidBrDeviceNegotiationGetChallenge = "1.3.6.1.4.1.2435.2.4.3.2435.5.100.10.1.0";
        private const String OidBrDeviceNegotiationChangePassword = "1.3.6.1.4.1.2435.2.4.3.2435.5.100.10.3.0";
        private const String OidPsPassword = "1.3.6.1.4.1.1240.2.3.4.1.7.0";

        /// <summary>
        /// SHA-1 digest length. The challenge must be exactly this long too.
        /// </summary>
        private const int Hashlen = 20;
        /// <summary>
        /// 48 = 8+8+8+8+4+4+4+4 bytes. 64 follows the same pattern but with an 8-byte slot, then a
        /// 4-byte length field and 8 trailing password bytes.
        /// </summary>
        private const int PassHashEncA2Len = 48;
        private const int PassEncA2Len = 64;

        /// <summary>
        /// Detects the method first, then sends. Failures from detection or the challenge read are
        /// returned as they are; a failed local encryption becomes OtherError.
        /// </summary>
        public static BrMuSnmpCaller.SnmpRes ChangePassword(string ip, string oldpass, string newpass, BrMuSnmpCaller snmpcaller = null) {
            if (snmpcaller == null) {
                snmpcaller = new BrMuSnmpCaller();
            }

            var method = PassChangeMethod.NoEnc;
            var res = CheckChangePasswordMethod(ip, ref method, snmpcaller);
            if (res != BrMuSnmpCaller.SnmpRes.Success) {
                return res;
            }

            switch (method) {
                case PassChangeMethod.PassEnc:
                    byte[] challenge;
                    byte[] encrypted;
                    res = GetChallenge(ip, out challenge, snmpcaller);
                    if (res == BrMuSnmpCaller.SnmpRes.Success && EncryptPassword_PassEnc(oldpass, newpass, challenge, out encrypted)) {
                        res = snmpcaller.SNMPSet_Binary(ip, OidBrDeviceNegotiationChangePassword, encrypted, 2, 0, "internal");
                    } else if (res == BrMuSnmpCaller.SnmpRes.Success) {
                        res = BrMuSnmpCaller.SnmpRes.OtherError;
                    }
                    break;
                case PassChangeMethod.PassHashEnc:
                    byte[] challenge2;
                    res = GetChallenge(ip, out challenge2, snmpcaller);
                    byte[] encrypted2;
                    if (res == BrMuSnmpCaller.SnmpRes.Success && EncryptPassword_PassHashEnc(oldpass, newpass, challenge2, out encrypted2)) {
                        res = snmpcaller.SNMPSet_Binary(ip, OidBrDeviceNegotiationChangePassword, encrypted2, 2, 0, "internal");
                    } else if (res == BrMuSnmpCaller.SnmpRes.Success) {
                        res = BrMuSnmpCaller.SnmpRes.OtherError;
                    }
                    break;
                case PassChangeMethod.NoEnc:
                    // Without encryption the new password goes out as plain ASCII, with non-ASCII
                    // characters becoming '?'.
                    var newpassbuf = Encoding.ASCII.GetBytes(newpass);
                    res = snmpcaller.SNMPSet_Binary(ip, OidPsPassword, newpassbuf, 2, 0, "internal");
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }
            return res;
        }

        /// <summary>
        /// EncryptVer 1 enables encryption. Then PasswordChangeVer 1 selects PassEnc, and any other
        /// value or a missing object selects PassHashEnc. A missing EncryptVer object, or any other
        /// value, means NoEnc. Other errors return early.
        /// </summary>
        private static BrMuSnmpCaller.SnmpRes CheckChangePasswordMethod(string ip, ref PassChangeMethod method, BrMuSnmpCaller snmpcaller) {
            method = PassChangeMethod.NoEnc;
            var res = snmpcaller.SNMPGet_Integer(ip, OidBrDeviceNegotiationEncryptVer, out int encryptver);
            switch (res) {
                case BrMuSnmpCaller.SnmpRes.Success:
                    if (encryptver == 1) {
                        method = PassChangeMethod.PassHashEnc;
                        res = snmpcaller.SNMPGet_Integer(ip, OidBrDeviceNegotiationPasswordChangeVer, out int passver);
                        switch (res) {
                            case BrMuSnmpCaller.SnmpRes.Success:
                                if (passver == 1) {
                                    method = PassChangeMethod.PassEnc;
                                } else if (passver == 0) {
                                    method = PassChangeMethod.PassHashEnc;
                                }
                                break;
                            case BrMuSnmpCaller.SnmpRes.NoSuchError:
                                method = PassChangeMethod.PassHashEnc;
                                // A device without this object is treated as supporting hash-based
                                // change, not as an error.
                                res = BrMuSnmpCaller.SnmpRes.Success;
                                break;
                            default:
                                return res;
                        }
                    } else {
                        method = PassChangeMethod.NoEnc;
                    }
                    break;
                case BrMuSnmpCaller.SnmpRes.NoSuchError:
                    method = PassChangeMethod.NoEnc;
                    // A device lacking the encryption object falls back to the plain password set.
                    res = BrMuSnmpCaller.SnmpRes.Success;
                    break;
                default:
                    return res;
            }

            return res;
        }

        private static BrMuSnmpCaller.SnmpRes GetChallenge(string ip, out byte[] challenge, BrMuSnmpCaller snmpcaller) {
            return snmpcaller.SNMPGet_Binary(ip, OidBrDeviceNegotiationGetChallenge, out challenge);
        }

        /// <summary>
        /// The plaintext interleaves the challenge with the new password's hash and bytes 16-19 of
        /// the old hash. The first 16 bytes of the old password's SHA-1 are the key.
        /// </summary>
        private static bool EncryptPassword_PassHashEnc(string oldpass, string newpass, byte[] challenge, out byte[] encrypted) {
            encrypted = null;
            var sha = new SHA1Managed();
            var passhash1 = sha.ComputeHash(Encoding.ASCII.GetBytes(oldpass));
            var passhash2 = sha.ComputeHash(Encoding.ASCII.GetBytes(newpass));
            sha.Clear();

            // A missing challenge, or one of any length but 20 bytes, aborts before a copy could
            // overrun.
            if (passhash1.Length != Hashlen || passhash2.Length != Hashlen
                || challenge == null || challenge.Length != Hashlen) {
                return false;
            }

            // Layout: ch[0..8] nh[0..8] ch[8..16] nh[8..16] ch[16..20] oh[16..20] nh[16..20]
            // oh[16..20], 48 bytes in total.
            var paddedA2 = new byte[PassHashEncA2Len];
            Array.Copy(challenge, 0, paddedA2, 0, 8);
            Array.Copy(passhash2, 0, paddedA2, 8, 8);
            Array.Copy(challenge, 8, paddedA2, 16, 8);
            Array.Copy(passhash2, 8, paddedA2, 24, 8);
            Array.Copy(challenge, 16, paddedA2, 32, 4);
            Array.Copy(passhash1, 16, paddedA2, 36, 4);
            Array.Copy(passhash2, 16, paddedA2, 40, 4);
            Array.Copy(passhash1, 16, paddedA2, 44, 4);
            var key = new byte[16];
            Array.Copy(passhash1, key, 16);

            // Success depends only on the helper setting encrypted to non-null.
            Utils.EncryptBytesEcb(key, paddedA2, out encrypted);
            return encrypted != null;
        }

        /// <summary>
        /// Sends the new password itself, padded to 32 bytes, rather than its hash. The key is
        /// again the first 16 bytes of the old password's SHA-1.
        /// </summary>
        private static bool EncryptPassword_PassEnc(string oldpass, string newpass, byte[] challenge, out byte[] encrypted) {
            encrypted = null;
            var sha = new SHA1Managed();
            var passhash1 = sha.ComputeHash(Encoding.ASCII.GetBytes(oldpass));
            sha.Clear();

            if (passhash1.Length != Hashlen || challenge == null || challenge.Length != Hashlen) {
                return false;
            }

            var passbuf = new byte[32];
            var newpassbuf = Encoding.ASCII.GetBytes(newpass);
            // New passwords over 32 ASCII bytes are rejected, and ChangePassword then reports
            // OtherError.
            if (newpassbuf.Length > passbuf.Length) {
                return false;
            }
            Array.Copy(newpassbuf, passbuf, newpassbuf.Length);

            var rng = new RNGCryptoServiceProvider();

            // The padding is random on every call, e.g. an 8-byte password gets 24 random bytes.
            if (newpassbuf.Length < passbuf.Length) {
                var randbuf = new byte[passbuf.Length - newpassbuf.Length];
                rng.GetBytes(randbuf);
                Array.Copy(randbuf, 0, passbuf, newpassbuf.Length, randbuf.Length);
            }

            // Layout: ch[0..8] pw[0..8] ch[8..16] pw[8..16] ch[16..20] oh[16..20] pw[16..24]
            // ch[16..20] len×4 pw[24..32], 64 bytes in total; pw is the padded password.
            var paddedA2 = new byte[PassEncA2Len];
            Array.Copy(challenge, 0, paddedA2, 0, 8);
            Array.Copy(passbuf, 0, paddedA2, 8, 8);
            Array.Copy(challenge, 8, paddedA2, 16, 8);
            Array.Copy(passbuf, 8, paddedA2, 24, 8);
            Array.Copy(challenge, 16, paddedA2, 32, 4);
            Array.Copy(passhash1, 16, paddedA2, 36, 4);
            Array.Copy(passbuf, 16, paddedA2, 40, 8);
            Array.Copy(challenge, 16, paddedA2, 48, 4);
            // The true length, at most 32 so it fits a byte, fills bytes 52-55. It is the only
            // thing that separates the password from its random padding.
            paddedA2[52] = (byte)newpassbuf.Length;
            paddedA2[53] = (byte)newpassbuf.Length;
            paddedA2[54] = (byte)newpassbuf.Length;
            paddedA2[55] = (byte)newpassbuf.Length;
            Array.Copy(passbuf, 24, paddedA2, 56, 8);
            var key = new byte[16];
            Array.Copy(passhash1, key, 16);

            Utils.EncryptBytesEcb(key, paddedA2, out encrypted);
            return encrypted != null;
        }
    }
}
