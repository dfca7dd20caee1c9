/*
 * Obtains, checks and stores a signed, device-bound license lease for the plugin. Network actions
 * go through SendAsync, or a similar loop in ReportPresenceAsync, which tries two HTTPS endpoints
 * in order. Each request carries the product code, a device hash, the client version, a fresh
 * nonce and an integrity digest of the running assembly. Every lease, whether read from disk or
 * returned by the server, is checked by VerifyLease before it counts as valid. Accepted leases are
 * encrypted with machine-scoped DPAPI and stored beside a cooldown file, a trusted-time high-water
 * mark and a size-capped diagnostic log. No license state is cached in memory, so each call
 * re-reads these files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Win32;
using System.Diagnostics;
using System.Reflection;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
namespace CadBatchPrint.Core
{
    /// <summary>授权客户端：只上传手机号、序列号、设备哈希与完整性摘要，不上传文档和图纸。</summary>
    internal static class LicenseService
    {
        /// <summary>
        /// Sent with every request and required to match the lease's productCode field.
        /// </summary>
        internal const string ProductCode = "cad_batch_print";
        /// <summary>
        /// RSA public modulus in base64, paired with PublicExponent in VerifySignature; a lease is
        /// accepted only if its signature verifies against this key.
        /// </summary>
        private const string PublicModulus = "wpug1L8BxH5TZlR0eRQXqLkR1VrfSuflVc15Si+2iJ7VLlcyr+t2TY5uDxIWVcaZTAXZXkSTM+Z8E+BZrXaEa83cobLrzbZi6/wQG+YLizNi3qjCudB1ZTTxZfnUH6w6uTQ46clkkco6s56eK/VwH3IUssFD7jDSSdrlZY5WT8/m6ZziGjYFA7TZtNryqsir4SgKNV6+LHa2lvLIScBPZDZS2hP/Eg+1SkvIYU7nuiF9Q3lg9TstzysxwkpyZdZ7Vw3eVMODvNSWLYvwVmqpAmOu6ih7c1jDi+vnzXkfM7UxPKoxxqdRxnL991cyP4fZ1BdpPCg663PjJ1tcRRUXuiifdpurmVpAUkElwvlTUXn+G9cN20YO7w1/4nWdECyy3Y1TuI41Y2+1mYp+es8LTQ1zTTFlwCHj6xNV2rWdrmxmIK23dFPkiujZ4tRPCXTz5gdKi6uzB6710MnzwLafjlHo75Xe+rD5bUglARrsj6MO5dHMc0vYFg+OS4OQRkv5";
        private const string PublicExponent = "AQAB";
        private const uint RawSmbiosProvider = 0x52534d42u;
        /// <summary>
        /// Extra DPAPI entropy for the lease and trusted-time files. If it changes, Unprotect fails
        /// on existing files, so leases read as missing and the clock-rollback mark is lost.
        /// </summary>
        private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("FendaVio.CadBatchPrint.V3");
        /// <summary>
        /// Tried in this order. The second endpoint is used only after an exception or a status for
        /// which LicensePolicy.ShouldTryNextEndpoint allows falling through.
        /// </summary>
        private static readonly string[] Endpoints = { "https://license-cn.vendor.example/v2/cad-licenses", "https://api.vendor.example/v2/cad-licenses/" };

        /// <summary>
        /// Called twice by ReadSmbiosUuid: first with a zero buffer to learn the required size,
        /// then to fill the buffer.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern uint GetSystemFirmwareTable(uint providerSignature, uint tableId, IntPtr buffer, uint bufferSize);

        /// <summary>
        /// Shared root for every file this class writes; the path is rebuilt on each access.
        /// </summary>
        public static string LicenseDirectory { get { return Path.Combine(WorkbenchTestEnvironment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "FendaVio", "CadBatchPrint"); } }
        private static string LegacyLeasePath { get { return Path.Combine(LicenseDirectory, "signed-license-v3.dat"); } }
        /// <summary>
        /// The file name comes from the SHA-256 of the current assembly file, so each build reads
        /// and writes its own lease file. Every access hashes the whole DLL again.
        /// </summary>
        private static string CurrentLeasePath { get { return Path.Combine(LicenseDirectory, LicensePolicy.RuntimeLeaseFileName(CurrentDllHash())); } }
        /// <summary>
        /// Holds the next allowed bind time as UTC round-trip ("o") text.
        /// </summary>
        private static string CooldownPath { get { return Path.Combine(LicenseDirectory, "next-bind-utc.txt"); } }
        private static string TrustedTimePath { get { return Path.Combine(LicenseDirectory, "trusted-time-v1.dat"); } }
        public static string DiagnosticLogPath { get { return Path.Combine(LicenseDirectory, "authorization.log"); } }
        public static string MachineCode { get { return DeviceId; } }
        /// <summary>
        /// SHA-256 hex of a versioned prefix plus the machine identifier. It is recomputed on each
        /// access, including a firmware table read. Changing the prefix would change every device
        /// id, and existing leases would then fail the device check.
        /// </summary>
        private static string DeviceId { get { return HashText("CadBatchPrint.Device.v3|" + ReadMachineGuid()); } }

        /// <summary>
        /// Local only, with no network call. With no lease, it returns an activation-required
        /// status that carries any pending cooldown time; otherwise it returns the VerifyLease
        /// result.
        /// </summary>
        public static LicenseStatus GetStatus()
        {
            string lease = LoadLease();
            return string.IsNullOrWhiteSpace(lease) ? WithCooldown(Invalid("未授权", "请输入手机号和春晖批打序列号激活本机。", "activation_required")) : VerifyLease(lease);
        }

        public static bool CanUse(string featureCode, out LicenseStatus status)
        {
            status = GetStatus();
            if (!status.IsValid)
            {
                // The log records the server status when there is one, otherwise the display
                // state, so the reason for denial can be traced.
                WriteDiagnostic("feature_gate", "denied", featureCode + ":" + (status.ServerStatus ?? status.StateText));
                return false;
            }
            // A valid lease is not enough: the feature code must also appear in the lease's
            // feature list.
            bool allowed = LicensePolicy.HasFeature(status.Features, featureCode);
            if (!allowed) WriteDiagnostic("feature_gate", "denied", featureCode + ":feature_not_entitled");
            return allowed;
        }

        /// <summary>
        /// Verifies the stored lease before contacting the server, so a locally valid lease can
        /// stand in when the network is down.
        /// </summary>
        public static async Task<LicenseStatus> RefreshAsync()
        {
            string lease = LoadLease();
            if (string.IsNullOrWhiteSpace(lease)) return GetStatus();
            LicenseStatus current = VerifyLease(lease);
            LicenseStatus result = await SendAsync("refresh", new Dictionary<string, object> { { "lease", lease } }).ConfigureAwait(false);
            // A valid server result wins. "offline" comes from SendAsync only when every endpoint
            // failed, and only in that case is the still-valid local lease kept. Any other server
            // failure, such as "expired", replaces it even if the local lease was valid.
            return result.IsValid ? result : (current.IsValid && result.ServerStatus == "offline") ? current : result;
        }

        /// <summary>
        /// Contacts the server only when the build-specific lease is missing or invalid but some
        /// lease exists. For example, after an update the new DLL hash points to an empty file
        /// while the legacy copy still holds the old lease; refreshing sends that lease, and a
        /// valid reply is saved under the new path.
        /// </summary>
        public static async Task RefreshCurrentRuntimeIfNeededAsync()
        {
            try
            {
                string currentLease = LoadProtectedLease(CurrentLeasePath);
                if (!string.IsNullOrWhiteSpace(currentLease) && VerifyLease(currentLease).IsValid) return;
                if (string.IsNullOrWhiteSpace(LoadLease())) return;
                LicenseStatus result = await RefreshAsync().ConfigureAwait(false);
                WriteDiagnostic("runtime_lease", result.IsValid ? "ready" : "failed", result.ServerStatus ?? result.StateText);
            }
            catch (Exception ex) { WriteDiagnostic("runtime_lease", "endpoint_error", ex.GetType().Name); }
        }

        /// <summary>
        /// Presence report with no lease involved. It stops at the first endpoint that answers
        /// "presence_recorded"; any other status or an exception moves on to the next endpoint.
        /// Nothing is returned to the caller.
        /// </summary>
        public static async Task ReportPresenceAsync()
        {
            foreach (string endpoint in Endpoints)
            {
                try
                {
                    byte[] nonceBytes = RandomBytes(32);
                    string dllHash = CurrentDllHash();
                    var request = new Dictionary<string, object>
                    {
                        { "productCode", ProductCode }, { "action", "presence" }, { "deviceId", DeviceId },
                        { "clientVersion", GetVersion() }, { "clientNonce", Base64Url(nonceBytes) }, { "integrityDigest", BuildIntegrityDigest(dllHash, nonceBytes) }
                    };
                    // PostJson blocks, so StartNew runs it off the caller's thread.
                    JObject response = await Task.Factory.StartNew(() => PostJson(endpoint + "?action=presence", JsonConvert.SerializeObject(request))).ConfigureAwait(false);
                    string presenceStatus = (string)response["status"] ?? "server_error";
                    WriteDiagnostic("presence", presenceStatus, new Uri(endpoint).Host);
                    if (presenceStatus == "presence_recorded") return;
                }
                catch (Exception ex) { WriteDiagnostic("presence", "endpoint_error", new Uri(endpoint).Host + ":" + ex.GetType().Name); }
            }
        }

        /// <summary>
        /// Null inputs become empty strings and surrounding whitespace is removed before sending.
        /// </summary>
        public static Task<LicenseStatus> ActivateAsync(string phone, string serialNumber)
        {
            return SendAsync("activate", new Dictionary<string, object>
            {
                { "phone", (phone ?? string.Empty).Trim() }, { "serialNumber", (serialNumber ?? string.Empty).Trim() }
            });
        }

        /// <summary>
        /// A valid lease short-circuits the trial request, so a trial lease can never overwrite it.
        /// The existing status is returned, with its Detail replaced, as an already completed task.
        /// </summary>
        public static Task<LicenseStatus> StartTrialAsync()
        {
            var current = GetStatus();
            if (current.IsValid)
            {
                current.Detail = "本机已有有效授权，无需领取试用；现有授权不会被试用覆盖。";
                var completion = new TaskCompletionSource<LicenseStatus>();
                completion.SetResult(current);
                return completion.Task;
            }
            return SendAsync("trial", new Dictionary<string, object>());
        }

        /// <summary>
        /// Local lease files are deleted only on the exact status "unbind_success". Any other
        /// outcome, including offline, leaves them in place.
        /// </summary>
        public static async Task<LicenseStatus> UnbindAsync()
        {
            string lease = LoadLease();
            if (string.IsNullOrWhiteSpace(lease)) return GetStatus();
            LicenseStatus result = await SendAsync("unbind", new Dictionary<string, object> { { "lease", lease } }).ConfigureAwait(false);
            if (result.ServerStatus == "unbind_success") ClearLease();
            return result;
        }

        /// <summary>
        /// Stamps the caller's dictionary in place and posts it to each endpoint in turn. A
        /// returned lease ends the loop whether or not it verifies. A lease-less reply ends the
        /// loop unless LicensePolicy says to fall through. If every endpoint is exhausted, an
        /// "offline" status is returned.
        /// </summary>
        private static async Task<LicenseStatus> SendAsync(string action, Dictionary<string, object> request)
        {
            string firstError = "授权服务器不可用。";
            foreach (string endpoint in Endpoints)
            {
                try
                {
                    // A fresh nonce per endpoint means the second attempt sends a different
                    // integrityDigest from the first.
                    byte[] nonceBytes = RandomBytes(32); string dllHash = CurrentDllHash();
                    request["productCode"] = ProductCode; request["action"] = action; request["deviceId"] = DeviceId;
                    request["clientVersion"] = GetVersion(); request["clientNonce"] = Base64Url(nonceBytes);
                    request["integrityDigest"] = BuildIntegrityDigest(dllHash, nonceBytes);
                    string json = JsonConvert.SerializeObject(request);
                    // The action is escaped for the query string; the same action is also sent in
                    // the JSON body.
                    JObject response = await Task.Factory.StartNew(() => PostJson(endpoint + "?action=" + Uri.EscapeDataString(action), json)).ConfigureAwait(false);
                    string status = (string)response["status"] ?? "server_error"; WriteDiagnostic(action, status, new Uri(endpoint).Host);
                    string lease = (string)response["lease"];
                    if (!string.IsNullOrWhiteSpace(lease))
                    {
                        // The server's status is copied onto the locally verified result, but
                        // validity is decided only by VerifyLease.
                        LicenseStatus verified = VerifyLease(lease); verified.ServerStatus = status;
                        // Only a lease that passes local checks is persisted; a successful bind
                        // also clears any stored cooldown.
                        if (verified.IsValid) { SaveLease(lease); SaveCooldown(null); }
                        return verified;
                    }
                    DateTime parsedCooldown;
                    // A missing or unparsable nextBindAtUtc gives null, so no cooldown is saved;
                    // TryParse uses the current culture.
                    DateTime? cooldown = DateTime.TryParse((string)response["nextBindAtUtc"], out parsedCooldown) ? parsedCooldown.ToUniversalTime() : (DateTime?)null;
                    if (cooldown.HasValue) SaveCooldown(cooldown);
                    LicenseStatus server = new LicenseStatus { IsValid = false, StateText = StatusTitle(status), ServerStatus = status, Detail = (string)response["message"] ?? "授权请求失败。", NextBindUtc = cooldown, Customer = string.Empty, LicenseId = string.Empty, Edition = string.Empty };
                    if (!LicensePolicy.ShouldTryNextEndpoint(status)) return server;
                    // Each failing endpoint overwrites this value, so the final "offline" detail
                    // shows the last failure's message.
                    firstError = server.Detail;
                }
                catch (Exception ex) { firstError = ex.Message; WriteDiagnostic(action, "endpoint_error", new Uri(endpoint).Host + ":" + ex.GetType().Name); }
            }
            // Reaching this point means no endpoint gave a final answer; RefreshAsync relies on
            // the "offline" status set here.
            WriteDiagnostic(action, "offline", firstError);
            return Invalid("网络连接失败", firstError, "offline");
        }

        /// <summary>
        /// Synchronous HTTP POST that returns the parsed JSON body for both success and error
        /// status codes. It throws only when there is no response at all or the body is not a JSON
        /// object.
        /// </summary>
        private static JObject PostJson(string url, string json)
        {
            try
            {
                using (WebClient client = new WebClient())
                {
                    client.Encoding = Encoding.UTF8;
                    client.Headers[HttpRequestHeader.ContentType] = "application/json; charset=utf-8";
                    client.Headers[HttpRequestHeader.UserAgent] = "FendaVio-CadBatchPrint/" + GetVersion();
                    return ParseServerJson(client.UploadString(url, "POST", json));
                }
            }
            catch (WebException ex)
            {
                // 授权 API 的 4xx/5xx 业务响应同样带 JSON 业务体；不要把它误判为网络故障。
                if (ex.Response == null) throw;
                // Error bodies go through the same JSON check, so an HTML error page raises
                // InvalidDataException, which SendAsync logs as an endpoint error.
                using (Stream stream = ex.Response.GetResponseStream())
                using (StreamReader reader = new StreamReader(stream, Encoding.UTF8))
                {
                    return ParseServerJson(reader.ReadToEnd());
                }
            }
        }

        /// <summary>
        /// Null or empty text, or anything not starting with '{' after trimming, is rejected before
        /// parsing. JObject.Parse can still throw on malformed JSON.
        /// </summary>
        private static JObject ParseServerJson(string response)
        {
            string text = (response ?? string.Empty).Trim();
            if (!text.StartsWith("{", StringComparison.Ordinal))
                throw new InvalidDataException("授权服务器返回了非 JSON 响应，请稍后重试或联系春晖客服。");
            return JObject.Parse(text);
        }

        /// <summary>
        /// The lease is "payload.signature", both in base64url. The signature is checked before any
        /// field is read, then product, device, clock rollback, offline deadline, loader hash,
        /// plan, entitlement expiry, features and issue time. The trusted time advances only after
        /// all checks pass, and any exception becomes an invalid status carrying its message.
        /// </summary>
        private static LicenseStatus VerifyLease(string compact)
        {
            try
            {
                // Exactly one dot is required; for example, "a.b.c" gives three parts and is
                // rejected.
                string[] parts = compact.Split('.'); if (parts.Length != 2) return Invalid("授权无效", "签名租约格式错误。");
                byte[] payload = DecodeBase64Url(parts[0]);
                if (!VerifySignature(payload, DecodeBase64Url(parts[1]))) return Invalid("授权无效", "服务器数字签名校验失败。");
                JObject lease = JObject.Parse(Encoding.UTF8.GetString(payload));
                if ((string)lease["productCode"] != ProductCode) return Invalid("产品不匹配", "该授权不属于春晖批打。");
                // Binds the lease to this machine; a lease copied from another machine fails here.
                if (!FixedEquals((string)lease["deviceId"], DeviceId)) return Invalid("设备不匹配", "授权已绑定到其他电脑。");
                DateTime? trustedTime = LoadTrustedTime();
                // Uses the stored high-water mark from earlier accepted leases with a 15-minute
                // tolerance; if no mark can be read, this check is skipped.
                if (trustedTime.HasValue && LicensePolicy.IsClockRollback(DateTime.UtcNow, trustedTime.Value, TimeSpan.FromMinutes(15)))
                    return Invalid("系统时间异常", "检测到系统时间明显回退，请校准日期和时间后联网刷新。", "clock_rollback");
                // A missing offlineUntil becomes 0, which is 1970, so the lease counts as expired.
                DateTime offlineUntil = UnixTime((long?)lease["offlineUntil"] ?? 0);
                // Allows five minutes of grace: a lease whose offline deadline was three minutes
                // ago is still accepted.
                if (offlineUntil <= DateTime.UtcNow.AddMinutes(-5)) return Invalid("授权需要联网", "七天离线租约已到期，请联网刷新。");
                // Both sides are lowercase hex, so any change to the plugin file needs a lease
                // issued for its new hash.
                if (!FixedEquals(((string)lease["loaderSha256"] ?? "").ToLowerInvariant(), CurrentDllHash())) return Invalid("完整性校验失败", "插件文件与服务器登记的正式版本不一致，请重新安装。");
                string plan = (string)lease["plan"] ?? string.Empty;
                // Only "professional" and "trial" are usable; any other plan is reported with the
                // plan as the server status.
                if (plan != "professional" && plan != "trial") return Invalid("授权不可用", "当前权益不包含春晖批打专业功能。", plan);
                long entitlementExpires = (long?)lease["entitlementExpiresAt"] ?? 0;
                // Zero, negative or missing means there is no end date, and the notice text falls
                // back to the trial or permanent wording.
                DateTime? entitlementExpiresUtc = entitlementExpires > 0 ? UnixTime(entitlementExpires) : (DateTime?)null;
                if (LicensePolicy.IsEntitlementExpired(DateTime.UtcNow, entitlementExpiresUtc, TimeSpan.FromMinutes(5)))
                    return Invalid("授权已到期", "春晖批打产品权益已经到期，请续费后联网刷新。", "expired");
                // Blank entries are dropped and duplicates are removed case-insensitively. A
                // missing or non-array features field gives an empty list, which is rejected.
                List<string> features = (lease["features"] as JArray)?.Values<string>().Where(value => !string.IsNullOrWhiteSpace(value)).Distinct(StringComparer.OrdinalIgnoreCase).ToList() ?? new List<string>();
                if (features.Count == 0) return Invalid("授权功能无效", "服务器租约未包含任何春晖批打功能，请联网刷新或联系客服。", "feature_not_entitled");
                DateTime issuedAt = UnixTime((long?)lease["issuedAt"] ?? 0);
                // Rejects leases issued more than a day after local time. A missing issuedAt
                // becomes 1970 and passes this check.
                if (issuedAt > DateTime.UtcNow.AddDays(1)) return Invalid("系统时间异常", "本机时间与授权服务器相差过大，请校准日期和时间。", "clock_invalid");
                // Only raises the stored mark; an older issuedAt leaves it unchanged.
                SaveTrustedTime(issuedAt);
                string expiryNotice = entitlementExpiresUtc.HasValue ? "权益有效期至 " + entitlementExpiresUtc.Value.ToLocalTime().ToString("yyyy-MM-dd") : (plan == "trial" ? "一个月试用" : "永久产品权益");
                // Adds at most one reminder, either for the entitlement ending or for the offline
                // deadline.
                string expiryWarning = BuildExpiryWarning(entitlementExpiresUtc, offlineUntil);
                return new LicenseStatus
                {
                    IsValid = true, StateText = plan == "trial" ? "试用授权" : "授权正常", Customer = MaskPhone((string)lease["userPhone"]),
                    LicenseId = (string)lease["licenseId"] ?? string.Empty, Edition = plan == "trial" ? "试用版" : "专业版", ExpiresUtc = offlineUntil,
                    EntitlementExpiresUtc = entitlementExpiresUtc, Features = features, Detail = expiryNotice + "；离线可用至 " + offlineUntil.ToLocalTime().ToString("yyyy-MM-dd HH:mm") + expiryWarning, ServerStatus = plan,
                    CanUnbind = plan != "trial"
                };
            }
            catch (Exception ex) { return Invalid("授权无效", ex.Message); }
        }

        /// <summary>
        /// Verifies a PKCS#1 v1.5 RSA signature over the raw payload bytes with SHA-256. Provider
        /// type 24 is the Windows RSA/AES provider, which handles SHA-256.
        /// </summary>
        private static bool VerifySignature(byte[] payload, byte[] signature)
        {
            RSAParameters key = new RSAParameters { Modulus = Convert.FromBase64String(PublicModulus), Exponent = Convert.FromBase64String(PublicExponent) };
            CspParameters parameters = new CspParameters { ProviderType = 24 };
            using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(parameters))
            {
                // 禁止把公钥持久化到磁盘密钥容器。
                rsa.PersistKeyInCsp = false;
                // The key is imported into an ephemeral provider each call, and the OID selects
                // SHA-256 for hashing the payload.
                rsa.ImportParameters(key); return rsa.VerifyData(payload, CryptoConfig.MapNameToOID("SHA256"), signature);
            }
        }

        /// <summary>
        /// Picks the identity source in order: SMBIOS UUID, then the registry MachineGuid, then the
        /// machine name. Each value carries a source prefix, so IDs from different sources never
        /// collide, and a change of source changes DeviceId.
        /// </summary>
        private static string ReadMachineGuid()
        {
            string uuid = ReadSmbiosUuid();
            if (!string.IsNullOrWhiteSpace(uuid)) return "SMBIOS|" + uuid;
            try { using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography")) return "MACHINEGUID|" + (Convert.ToString(key == null ? null : key.GetValue("MachineGuid")) ?? Environment.MachineName); }
            catch { return "FALLBACK|" + Environment.MachineName; }
        }

        /// <summary>
        /// Returns the system UUID as 32 uppercase hex characters, or null on any failure, bad size
        /// or missing type 1 entry.
        /// </summary>
        private static string ReadSmbiosUuid()
        {
            // 使用 Windows 原始 SMBIOS 固件表并直接解析 Type 1 System Information 的 UUID 字段。
            IntPtr buffer = IntPtr.Zero;
            try
            {
                // A zero-sized query returns the buffer size needed for the whole table.
                uint required = GetSystemFirmwareTable(RawSmbiosProvider, 0, IntPtr.Zero, 0);
                // Sizes below 32 bytes or above 16 MiB are treated as unusable.
                if (required < 32 || required > 16777216) return null;
                buffer = Marshal.AllocHGlobal(checked((int)required));
                // The second call must fill exactly the size reported by the first.
                if (GetSystemFirmwareTable(RawSmbiosProvider, 0, buffer, required) != required) return null;
                byte[] table = new byte[(int)required];
                Marshal.Copy(buffer, table, 0, table.Length);
                // The raw data starts with an 8-byte header whose bytes 4 to 7 give the structure
                // data length. This is clamped to the buffer; for example, a 4096-byte buffer
                // declaring 5000 gives 4096.
                int tableLength = Math.Min(table.Length, 8 + Math.Max(0, BitConverter.ToInt32(table, 4)));
                int offset = 8;
                // Walk SMBIOS structures: type byte, length byte and a double-NUL terminated string set.
                while (offset + 4 <= tableLength)
                {
                    // Each structure starts with its type and the length of its formatted part,
                    // header included.
                    int type = table[offset], length = table[offset + 1];
                    if (length < 4 || offset + length > tableLength) break;
                    // In type 1 the UUID is the 16 bytes at offset 8, which needs a length of at
                    // least 24. The bytes are kept in table order, not the mixed-endian GUID
                    // order.
                    if (type == 1 && length >= 24)
                    {
                        byte[] raw = new byte[16]; Buffer.BlockCopy(table, offset + 8, raw, 0, 16);
                        bool zero = raw.All(value => value == 0); bool ones = raw.All(value => value == 255);
                        // All-zero or all-0xFF UUIDs are skipped, and the search continues with
                        // later structures.
                        if (!zero && !ones) return BitConverter.ToString(raw).Replace("-", string.Empty).ToUpperInvariant();
                    }
                    // The string set follows the formatted part and ends at the first double NUL.
                    // For example, strings "A\0B\0\0" after offset+length leave the cursor on the
                    // final pair.
                    int cursor = offset + length;
                    while (cursor + 1 < tableLength && (table[cursor] != 0 || table[cursor + 1] != 0)) cursor++;
                    // Moves past the two terminating NULs to the next structure header.
                    offset = cursor + 2;
                    if (type == 127) break; // Type 127 is System End-of-Table.
                }
            }
            catch { }
            finally { if (buffer != IntPtr.Zero) Marshal.FreeHGlobal(buffer); }
            return null;
        }

        private static string GetVersion() { return Assembly.GetExecutingAssembly().GetName().Version.ToString(); }
        /// <summary>
        /// Lowercase hex SHA-256 of the whole assembly file. The sharing flags let it read the file
        /// while it is loaded or being replaced.
        /// </summary>
        private static string CurrentDllHash()
        {
            using (FileStream stream = File.Open(Assembly.GetExecutingAssembly().Location, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            using (SHA256 sha = SHA256.Create()) { return Hex(sha.ComputeHash(stream)); }
        }
        /// <summary>
        /// The preimage is hash‖hash‖nonce; with a 32-byte hash and 32-byte nonce that is 96 bytes,
        /// so each request's digest depends on its nonce.
        /// </summary>
        private static string BuildIntegrityDigest(string dllHash, byte[] nonce)
        {
            byte[] digestBytes = HexBytes(dllHash);
            byte[] preimage = new byte[digestBytes.Length * 2 + nonce.Length];
            Buffer.BlockCopy(digestBytes, 0, preimage, 0, digestBytes.Length);
            Buffer.BlockCopy(digestBytes, 0, preimage, digestBytes.Length, digestBytes.Length);
            Buffer.BlockCopy(nonce, 0, preimage, digestBytes.Length * 2, nonce.Length);
            using (SHA256 sha = SHA256.Create()) { return Hex(sha.ComputeHash(preimage)); }
        }
        private static string HashText(string text) { using (SHA256 sha = SHA256.Create()) return Hex(sha.ComputeHash(Encoding.UTF8.GetBytes(text))); }
        private static byte[] RandomBytes(int count) { byte[] bytes = new byte[count]; using (RandomNumberGenerator rng = RandomNumberGenerator.Create()) rng.GetBytes(bytes); return bytes; }
        internal static string Hex(byte[] value) { return BitConverter.ToString(value).Replace("-", string.Empty).ToLowerInvariant(); }
        /// <summary>
        /// Reads pairs of characters; an odd trailing character is ignored.
        /// </summary>
        private static byte[] HexBytes(string value) { return Enumerable.Range(0, value.Length / 2).Select(i => Convert.ToByte(value.Substring(i * 2, 2), 16)).ToArray(); }
        private static string Base64Url(byte[] value) { return Convert.ToBase64String(value).TrimEnd('=').Replace('+', '-').Replace('/', '_'); }
        /// <summary>
        /// Restores the standard alphabet and padding; for example, a 22-character value gets "=="
        /// added to reach 24.
        /// </summary>
        private static byte[] DecodeBase64Url(string value) { string base64 = value.Replace('-', '+').Replace('_', '/'); while (base64.Length % 4 != 0) base64 += "="; return Convert.FromBase64String(base64); }
        private static DateTime UnixTime(long seconds) { return new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(seconds); }
        /// <summary>
        /// Compares every byte up to the longer length instead of stopping at the first mismatch.
        /// The length difference is folded into the result, and null is treated as empty, so "ab"
        /// against "abc" gives false.
        /// </summary>
        private static bool FixedEquals(string left, string right) { byte[] a = Encoding.UTF8.GetBytes(left ?? ""), b = Encoding.UTF8.GetBytes(right ?? ""); int diff = a.Length ^ b.Length; for (int i = 0; i < Math.Max(a.Length, b.Length); i++) diff |= (i >= a.Length ? 0 : a[i]) ^ (i >= b.Length ? 0 : b[i]); return diff == 0; }
        /// <summary>
        /// Keeps the first three and last four characters; for example, "12345678901" becomes
        /// "123****8901". Anything shorter than seven characters gets a generic label.
        /// </summary>
        private static string MaskPhone(string phone) { return string.IsNullOrWhiteSpace(phone) || phone.Length < 7 ? "授权用户" : phone.Substring(0, 3) + "****" + phone.Substring(phone.Length - 4); }
        /// <summary>
        /// Any status not listed maps to the generic failure title.
        /// </summary>
        private static string StatusTitle(string value) { return value == "device_cooldown" ? "换机冷静期" : value == "device_limit" ? "设备数量已满" : value == "unbind_success" ? "解绑成功" : value == "expired" ? "授权已到期" : value == "product_not_entitled" ? "未开通 CAD 权益" : value == "license_owner_mismatch" ? "序列号归属不符" : "授权失败"; }
        /// <summary>
        /// Display fields are set to empty strings rather than null.
        /// </summary>
        private static LicenseStatus Invalid(string title, string detail, string serverStatus = null) { return new LicenseStatus { IsValid = false, StateText = title, Detail = detail, ServerStatus = serverStatus, Customer = "", LicenseId = "", Edition = "" }; }
        private static LicenseStatus WithCooldown(LicenseStatus status) { status.NextBindUtc = LoadCooldown(); return status; }

        /// <summary>
        /// Prefers the lease for the running build and falls back to the legacy copy.
        /// </summary>
        private static string LoadLease()
        {
            string current = LoadProtectedLease(CurrentLeasePath);
            return string.IsNullOrWhiteSpace(current) ? LoadProtectedLease(LegacyLeasePath) : current;
        }

        private static string LoadProtectedLease(string path)
        {
            // A read or decryption failure returns null, which is treated the same as no lease.
            try { return File.Exists(path) ? Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(path), Entropy, DataProtectionScope.LocalMachine)) : null; }
            catch { return null; }
        }

        /// <summary>
        /// Both copies hold the same encrypted bytes, and the build-specific file is written first.
        /// </summary>
        private static void SaveLease(string lease)
        {
            Directory.CreateDirectory(LicenseDirectory);
            byte[] protectedLease = ProtectedData.Protect(Encoding.UTF8.GetBytes(lease), Entropy, DataProtectionScope.LocalMachine);
            SaveProtectedFileAtomic(CurrentLeasePath, protectedLease);
            // Keep a legacy compatibility copy for older runtimes from the same release line.
            SaveProtectedFileAtomic(LegacyLeasePath, protectedLease);
        }

        private static void SaveProtectedFileAtomic(string path, byte[] bytes)
        {
            // A unique temp file prevents one process from replacing or deleting another process's
            // half-written lease.
            string temporaryPath = path + "." + ProcessId() + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                File.WriteAllBytes(temporaryPath, bytes);
                // File.Replace swaps the finished temp file into place; when no target exists, a
                // move is used instead.
                if (File.Exists(path)) File.Replace(temporaryPath, path, null);
                else File.Move(temporaryPath, path);
            }
            finally
            {
                // Removes the temp file only if an earlier step failed and left it behind; errors
                // here are ignored.
                try { if (File.Exists(temporaryPath)) File.Delete(temporaryPath); }
                catch { }
            }
        }

        private static int ProcessId()
        {
            // Falls back to 0; the GUID in the temp name still keeps the name unique.
            try { return Process.GetCurrentProcess().Id; }
            catch { return 0; }
        }

        /// <summary>
        /// Deletes the legacy file and every build-specific file matching the name checks. Errors
        /// are swallowed, so some files may remain after a partial failure.
        /// </summary>
        private static void ClearLease()
        {
            try
            {
                if (!Directory.Exists(LicenseDirectory)) return;
                foreach (string path in Directory.GetFiles(LicenseDirectory, "signed-license-v3*.dat", SearchOption.TopDirectoryOnly))
                {
                    string name = Path.GetFileName(path);
                    if (string.Equals(name, "signed-license-v3.dat", StringComparison.OrdinalIgnoreCase) ||
                        (name.StartsWith("signed-license-v3-", StringComparison.OrdinalIgnoreCase) && name.EndsWith(".dat", StringComparison.OrdinalIgnoreCase)))
                        File.Delete(path);
                }
            }
            catch { }
        }
        private static void SaveCooldown(DateTime? value)
        {
            // A null value deletes the file, which is how a successful bind clears the cooldown.
            try { Directory.CreateDirectory(LicenseDirectory); if (value.HasValue) File.WriteAllText(CooldownPath, value.Value.ToUniversalTime().ToString("o"), Encoding.ASCII); else if (File.Exists(CooldownPath)) File.Delete(CooldownPath); }
            catch { }
        }
        private static DateTime? LoadCooldown()
        {
            DateTime result;
            // Only a future time is returned; a past or unparsable value deletes the file so it
            // stops appearing.
            try { if (File.Exists(CooldownPath) && DateTime.TryParse(File.ReadAllText(CooldownPath), out result) && result.ToUniversalTime() > DateTime.UtcNow) return result.ToUniversalTime(); if (File.Exists(CooldownPath)) File.Delete(CooldownPath); }
            catch { }
            return null;
        }
        /// <summary>
        /// Keeps a monotonic mark: an existing value equal to or later than the candidate is never
        /// overwritten. It uses a fixed temp name, unlike SaveProtectedFileAtomic.
        /// </summary>
        private static void SaveTrustedTime(DateTime value)
        {
            try
            {
                DateTime candidate = value.ToUniversalTime();
                DateTime? existing = LoadTrustedTime();
                if (existing.HasValue && existing.Value >= candidate) return;
                Directory.CreateDirectory(LicenseDirectory);
                byte[] protectedTime = ProtectedData.Protect(Encoding.ASCII.GetBytes(candidate.ToString("o")), Entropy, DataProtectionScope.LocalMachine);
                string tempPath = TrustedTimePath + ".tmp";
                File.WriteAllBytes(tempPath, protectedTime);
                if (File.Exists(TrustedTimePath)) File.Replace(tempPath, TrustedTimePath, null); else File.Move(tempPath, TrustedTimePath);
            }
            catch { }
        }
        private static DateTime? LoadTrustedTime()
        {
            try
            {
                // A missing, undecryptable or unparsable file gives null, which disables the
                // rollback check in VerifyLease.
                if (!File.Exists(TrustedTimePath)) return null;
                string raw = Encoding.ASCII.GetString(ProtectedData.Unprotect(File.ReadAllBytes(TrustedTimePath), Entropy, DataProtectionScope.LocalMachine));
                DateTime parsed;
                return DateTime.TryParse(raw, out parsed) ? parsed.ToUniversalTime() : (DateTime?)null;
            }
            catch { return null; }
        }
        private static string BuildExpiryWarning(DateTime? entitlementExpiresUtc, DateTime offlineUntilUtc)
        {
            // A warning that the entitlement ends within seven days takes precedence over the
            // offline reminder.
            if (entitlementExpiresUtc.HasValue)
            {
                TimeSpan entitlementRemaining = entitlementExpiresUtc.Value - DateTime.UtcNow;
                if (entitlementRemaining.TotalDays <= 7)
                    return "；提醒：产品权益将在 " + Math.Max(0, (int)Math.Ceiling(entitlementRemaining.TotalDays)) + " 天内到期";
            }
            return (offlineUntilUtc - DateTime.UtcNow).TotalHours <= 24 ? "；提醒：离线授权将在 24 小时内到期，请及时联网刷新" : string.Empty;
        }

        public static void WriteDiagnostic(string action, string result, string detail)
        {
            try
            {
                Directory.CreateDirectory(LicenseDirectory);
                // Rotates at 1 MiB into a single ".1" archive, so at most about 2 MiB of log is
                // kept.
                if (File.Exists(DiagnosticLogPath) && new FileInfo(DiagnosticLogPath).Length > 1048576)
                {
                    string archive = DiagnosticLogPath + ".1";
                    if (File.Exists(archive)) File.Delete(archive);
                    File.Move(DiagnosticLogPath, archive);
                }
                // Line breaks are replaced so every entry stays on one line, and the detail is
                // capped at 240 characters.
                string safeDetail = (detail ?? string.Empty).Replace("\r", " ").Replace("\n", " ");
                if (safeDetail.Length > 240) safeDetail = safeDetail.Substring(0, 240);
                // Only the last eight characters of the device hash are logged.
                string deviceTail = DeviceId.Length > 8 ? DeviceId.Substring(DeviceId.Length - 8) : DeviceId;
                string line = DateTime.UtcNow.ToString("o") + " action=" + action + " result=" + result + " version=" + GetVersion() + " device=***" + deviceTail + " detail=" + safeDetail + Environment.NewLine;
                // All errors are swallowed so logging can never make a license check fail.
                File.AppendAllText(DiagnosticLogPath, line, Encoding.UTF8);
            }
            catch { }
        }
    }
}
