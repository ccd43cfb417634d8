/*
 * Verifies ECDSA P-256 signatures on update data and checks a file's SHA-256 against a digest
 * stored as an embedded resource. The public key is read from another embedded resource through
 * PublicKey, which caches the outcome in two static fields so the resource is parsed at most once.
 * Resource returns an empty string on any failure. Verify treats that as having no key and rejects
 * the data, while SeetrolOk treats it as a test build and passes.
 */
using System;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;

namespace PCGuard
{
    /// <summary>
    /// 새 버전 서명 확인 + 시트롤 위변조 대조.
    /// 공개키와 시트롤 지문은 exe 안에 내장돼서, 업데이트 서버가 털려도 가짜가 안 통해요.
    /// </summary>
    public static class Sec
    {
        static byte[]? _pub;
        /// <summary>
        /// Marks that loading was attempted, so a missing or bad key stays null and is not retried.
        /// </summary>
        static bool _pubLoaded;

        static string Resource(string name)
        {
            try
            {
                var asm = typeof(Sec).Assembly;
                using var st = asm.GetManifestResourceStream(name);
                // A missing resource yields an empty string, so callers only need to check the
                // length.
                if (st == null) return "";
                using var r = new StreamReader(st);
                return r.ReadToEnd().Trim();
            }
            catch { return ""; }
        }

        public static bool HasKey => PublicKey() != null;

        static byte[]? PublicKey()
        {
            if (_pubLoaded) return _pub;
            _pubLoaded = true;
            try
            {
                var t = Resource("update_pubkey.txt");
                // A value of 40 characters or fewer, or one starting with NOT_SET, leaves the key
                // null. A Base64 decode error is caught and also gives null.
                if (t.Length > 40 && !t.StartsWith("NOT_SET"))
                    _pub = Convert.FromBase64String(t);   // ECC P-256 공개키 (CNG 형식)
            }
            catch { _pub = null; }
            return _pub;
        }

        /// <summary>서명 확인. 공개키가 없으면 false(=새 버전 안 받음).</summary>
        public static bool Verify(byte[] data, string sigBase64)
        {
            var pub = PublicKey();
            if (pub == null || data == null || string.IsNullOrWhiteSpace(sigBase64)) return false;
            try
            {
                var sig = Convert.FromBase64String(sigBase64.Trim());
                // A 64-byte signature is r and s at 32 bytes each.
                if (sig.Length != 64) return false;            // P-256 서명은 64바이트
                using var key = CngKey.Import(pub, CngKeyBlobFormat.EccPublicBlob);
                using var ecdsa = new ECDsaCng(key);
                return ecdsa.VerifyData(data, sig, HashAlgorithmName.SHA256);
            }
            catch { return false; }
        }

        public static string Sha256Hex(byte[] data)
        {
            using var sha = SHA256.Create();
            var h = sha.ComputeHash(data);
            return Convert.ToHexString(h).ToLowerInvariant();
        }

        /// <summary>시트롤 파일이 빌드 때의 그 파일인지.
        /// seetrol.sha256 이 없으면(시험용 빌드) 그냥 통과.</summary>
        public static bool SeetrolOk(string path, out string why)
        {
            why = "";
            try
            {
                var want = Resource("seetrol.sha256").ToLowerInvariant().Replace(" ", "");
                // Anything but 64 hex characters, including an empty resource, passes.
                if (want.Length != 64)
                {
                    why = "지문 기록 없음(시험용 빌드)";
                    return true;
                }
                var got = Sha256Hex(File.ReadAllBytes(path));
                if (got == want) return true;
                why = "시트롤 파일이 빌드 때와 달라요";
                return false;
            }
            catch (Exception ex) { why = ex.Message; return false; }
        }
    }
}
