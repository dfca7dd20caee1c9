/*
 * Checks, caches and refreshes a signed licence token for this machine and the running plugin
 * build. Local checks go through ReadStoredToken and VerifyToken, which verifies an RSA signature
 * and then matches the payload against the machine hash, the assembly SHA-256, lease and
 * entitlement times, licence type and product list. Network calls go through SendRequestAsync,
 * which tries each ServerUrls entry in order and saves any returned token that verifies. All state
 * lives in files under GetDataDirectory: two DPAPI-protected token copies, an offline-expiry file,
 * a protected last-valid time used against clock rollback, and a log that rotates past 1 MiB.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using CadBatchPrint.Core;
using Resources;

namespace AcadPlotTools
{
    /// <summary>
    /// Holds no mutable fields of its own. Every piece of state is read from or written to files on
    /// each call, so separate processes on the same machine see the same cache.
    /// </summary>
    internal static class LicenseService
    {
        internal const string AppName = "cad_batch_print";
        private const string RsaModulus = "wpug1L8BxH5TZlR0eRQXqLkR1VrfSuflVc15Si+2iJ7VLlcyr+t2TY5uDxIWVcaZTAXZXkSTM+Z8E+BZrXaEa83cobLrzbZi6/wQG+YLizNi3qjCudB1ZTTxZfnUH6w6uTQ46clkkco6s56eK/VwH3IUssFD7jDSSdrlZY5WT8/m6ZziGjYFA7TZtNryqsir4SgKNV6+LHa2lvLIScBPZDZS2hP/Eg+1SkvIYU7nuiF9Q3lg9TstzysxwkpyZdZ7Vw3eVMODvNSWLYvwVmqpAmOu6ih7c1jDi+vnzXkfM7UxPKoxxqdRxnL991cyP4fZ1BdpPCg663PjJ1tcRRUXuiifdpurmVpAUkElwvlTUXn+G9cN20YO7w1/4nWdECyy3Y1TuI41Y2+1mYp+es8LTQ1zTTFlwCHj6xNV2rWdrmxmIK23dFPkiujZ4tRPCXTz5gdKi6uzB6710MnzwLafjlHo75Xe+rD5bUglARrsj6MO5dHMc0vYFg+OS4OQRkv5";
        private const string RsaExponent = "AQAB";
        /// <summary>
        /// Provider signature passed to both GetSystemFirmwareTable calls in ReadSmbiosUuid, always
        /// with table id 0.
        /// </summary>
        private const uint FirmwareProvider = 1381190978u;
        /// <summary>
        /// Windows 系统固件表读取接口，用于读取 SMBIOS 系统 UUID。
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "GetSystemFirmwareTable", SetLastError = true)]
        private static extern uint GetSystemFirmwareTable(uint provider, uint tableId, IntPtr buffer, uint bufferSize);
        /// <summary>
        /// 软件统一的本机数据目录。
        /// </summary>
        public static string GetDataDirectory() => System.IO.Path.Combine(EnvironmentPaths.GetSpecialFolderPath(Environment.SpecialFolder.CommonApplicationData), LazyStrings.GetString1873(), LazyStrings.GetString1498());
        /// <summary>
        /// 授权验证码的备用保存路径。
        /// </summary>
        private static string GetCacheFilePath() => System.IO.Path.Combine(GetDataDirectory(), LazyStrings.GetString1874());
        /// <summary>
        /// Windows DPAPI 加密后的授权验证码文件路径。
        /// </summary>
        private static string GetCodeFilePath() => System.IO.Path.Combine(GetDataDirectory(), LicensePolicy.RuntimeLeaseFileName(ComputeAssemblyHash()));
        /// <summary>
        /// 本机离线授权到期时间文件路径。
        /// </summary>
        private static string GetOfflineExpiryPath() => System.IO.Path.Combine(GetDataDirectory(), LazyStrings.GetString1875());
        /// <summary>
        /// 本机最近一次有效授权时间文件路径，用于限制修改系统时间延长离线期。
        /// </summary>
        private static string GetLastValidTimePath() => System.IO.Path.Combine(GetDataDirectory(), LazyStrings.GetString1876());
        /// <summary>
        /// 日志文件路径，仅记录授权状态和请求结果，不记录验证码。
        /// </summary>
        public static string GetLogPath() => System.IO.Path.Combine(GetDataDirectory(), LazyStrings.GetString1877());
        /// <summary>
        /// 本机机器码摘要。
        /// </summary>
        public static string GetMachineIdentity() => ComputeMachineHash();
        /// <summary>
        /// Hashes a fixed prefix plus the raw machine id, so request payloads carry only this hex
        /// digest and never the UUID or registry value itself. The same machine always yields the
        /// same digest, which VerifyToken compares with the token's machine field.
        /// </summary>
        private static string ComputeMachineHash() => Sha256Hex(LazyStrings.GetString1878() + GetRawMachineId());
        /// <summary>
        /// 读取本机缓存授权状态，不向服务器重新验证。
        /// </summary>
        public static LicenseStatus LoadLicense() {
            // Reads the primary file first and the backup copy only when the primary is empty or
            // unreadable.
            string token = ReadStoredToken();
            // With no token at all, the failure gets the saved offline expiry attached. A token
            // that exists but fails verification comes back without it. Nothing here touches the
            // network.
            return string.IsNullOrWhiteSpace(token) ? WithOfflineExpiry(Failure(LazyStrings.GetString1879(), LazyStrings.GetString1880(), LazyStrings.GetString1881())) : VerifyToken(token);
        }
        /// <summary>
        /// 判断当前缓存授权是否覆盖指定软件。
        /// </summary>
        public static bool TryValidateLicense(string productName, out LicenseStatus license) {
            // Purely local: a licence that is valid offline counts even when a server would now
            // reject it.
            license = LoadLicense();
            if (!license.IsValid) {
                // Failures built by Failure without a status have a null ServerStatus, so the log
                // falls back to StateText.
                WriteLog(LazyStrings.GetString1882(), LazyStrings.GetString1883(), productName + LazyStrings.LookupString963() + (license.ServerStatus ?? license.StateText));
                return false;
            }
            // A token can be valid yet not list this product. Coverage is decided only by
            // LicensePolicy.HasFeature over the de-duplicated product list from the token.
            bool covered = LicensePolicy.HasFeature((IEnumerable<string>)license.Features, productName);
            if (!covered) WriteLog(LazyStrings.GetString1882(), LazyStrings.GetString1883(), productName + LazyStrings.GetString1884());
            return covered;
        }
        /// <summary>
        /// 联网刷新缓存授权；服务器不可达时沿用有效的本机缓存。
        /// </summary>
        public static async Task<LicenseStatus> LoadLicenseAsync() {
            string token = ReadStoredToken();
            if (string.IsNullOrWhiteSpace(token)) return LoadLicense();
            // Verified before the network call so a valid local result is still on hand if every
            // server is unreachable.
            LicenseStatus cached = VerifyToken(token);
            LicenseStatus fresh = await SendRequestAsync(LazyStrings.GetString2993(), new Dictionary<string, object>(){{LazyStrings.GetString2994(), token}}).ConfigureAwait(false);
            if (fresh.IsValid) return fresh;
            // The server result wins, even an explicit rejection, unless its status is the value
            // SendRequestAsync returns after running out of endpoints. In that case a valid cached
            // licence is kept, so offline use continues. A valid fresh result has already been
            // saved to disk by SendRequestAsync.
            return cached.IsValid && fresh.ServerStatus == LazyStrings.GetString2995() ? cached : fresh;
        }
        /// <summary>
        /// 启动时检查授权；本机缓存有效时直接返回，异常只写入日志。
        /// </summary>
        public static async Task EnsureLicenseAsync() {
            try {
                // Only the primary file, whose name comes from the assembly hash via
                // LicensePolicy.RuntimeLeaseFileName, counts for the quick path. A token present
                // only in the backup file always goes on to the server refresh below.
                string token = ReadProtectedFile(GetCodeFilePath());
                // A token issued for another build fails the assembly-hash check in VerifyToken.
                // For example, after the plugin DLL is replaced, this check fails and the stored
                // token is sent to the server for a new one.
                if (!string.IsNullOrWhiteSpace(token) && VerifyToken(token).IsValid) return;
                // With no token in either file there is nothing to refresh. Activation needs a
                // user-supplied code through ActivateAsync.
                if (string.IsNullOrWhiteSpace(ReadStoredToken())) return;
                LicenseStatus result = await LoadLicenseAsync().ConfigureAwait(false);
                WriteLog(LazyStrings.GetString2996(), result.IsValid ? LazyStrings.GetString2998() : LazyStrings.GetString2997(), result.ServerStatus ?? result.StateText);
            } catch (Exception ex) {
                // Only the exception type name is logged, never its message, and nothing is
                // rethrown, so a startup caller never sees a failure from this method.
                WriteLog(LazyStrings.GetString2996(), LazyStrings.GetString2999(), ex.GetType().Name);
            }
        }
        /// <summary>
        /// 依次向各授权服务器上报当前插件版本。
        /// </summary>
        public static async Task ReportToServersAsync() {
            // Sends one payload per server and does not use SendRequestAsync. No token is read or
            // saved, and the licence state on disk is left unchanged.
            string[] urls = ServerUrls;
            int i = 0;
            while (i < urls.Length) {
                string url = urls[i];
                try {
                    // A new nonce and proof are built for every server, so no two requests carry
                    // the same proof value.
                    byte[] nonce = RandomBytes(32);
                    string assemblyHash = ComputeAssemblyHash();
                    Dictionary<string, object> payload = new Dictionary<string, object>{{LazyStrings.GetString1898(), LazyStrings.GetString1899()}, {LazyStrings.GetString3000(), LazyStrings.GetString3001()}, {LazyStrings.GetString1902(), ComputeMachineHash()}, {LazyStrings.GetString3002(), GetPluginVersion()}, {LazyStrings.GetString3003(), ToBase64Url(nonce)}, {LazyStrings.GetString3004(), BuildProof(assemblyHash, nonce)}};
                    // WebClient blocks, so PostJson runs as a separate task and the caller's await
                    // does not hold up the calling thread.
                    JObject response = await Task.Factory.StartNew(() => PostJson(url + LazyStrings.GetString2991(), JsonConvert.SerializeObject(payload))).ConfigureAwait(false);
                    // A missing status field becomes a fixed default, so the log and the
                    // comparison below never see null.
                    string status = (string)response[LazyStrings.GetString183()] ?? LazyStrings.GetString1867();
                    WriteLog(LazyStrings.GetString3001(), status, new Uri(url).Host);
                    // Stops at the first server that answers with this particular status. Any
                    // other status, or an exception, moves on to the next URL.
                    if (status == LazyStrings.GetString3005()) break;
                } catch (Exception ex) {
                    // Per-server errors are logged with host and exception type only. The loop
                    // then continues because the increment below still runs.
                    WriteLog(LazyStrings.GetString3001(), LazyStrings.GetString2999(), new Uri(url).Host + LazyStrings.LookupString963() + ex.GetType().Name);
                }
                ++i;
            }
        }
        /// <summary>
        /// 使用用户提供的授权码向授权服务器验证并缓存结果。
        /// </summary>
        public static Task<LicenseStatus> ActivateAsync(string code, string user) => SendRequestAsync(LazyStrings.GetString1885(), new Dictionary<string, object> { {LazyStrings.GetString1886(), (code ?? string.Empty).Trim()}, {LazyStrings.GetString1887(), (user ?? string.Empty).Trim()}});
        /// <summary>
        /// 优先读取本机授权缓存；仅缓存无效时才访问服务器。
        /// </summary>
        public static Task<LicenseStatus> RefreshLicenseAsync() {
            // The cached licence is always checked first. The network is used only when it is
            // invalid or missing.
            LicenseStatus license = LoadLicense();
            // The caller passes an empty payload, so the request carries only the fields
            // SendRequestAsync adds (format marker, action, machine hash, version, nonce and
            // proof) and no token.
            if (!license.IsValid) return SendRequestAsync(LazyStrings.GetString1889(), new Dictionary<string, object>());
            // Overwrites the expiry and reminder detail from VerifyToken with a fixed message.
            license.Detail = LazyStrings.GetString1888();
            // Wraps the already-known result in a completed task, so the method can return
            // SendRequestAsync's task directly in the other branch without being async.
            TaskCompletionSource<LicenseStatus> completion = new TaskCompletionSource<LicenseStatus>();
            completion.SetResult(license);
            return completion.Task;
        }
        /// <summary>
        /// 向服务器重新校验已保存的授权；被服务器拒绝时清理本机授权缓存。
        /// </summary>
        public static async Task<LicenseStatus> ValidateLicenseAsync() {
            string token = ReadStoredToken();
            // With nothing stored, the local failure, including any offline expiry, is returned
            // without contacting a server.
            if (string.IsNullOrWhiteSpace(token)) return LoadLicense();
            // Unlike LoadLicenseAsync, this does not fall back to the cache: if no server answers,
            // the caller gets the endpoint-exhausted failure.
            LicenseStatus result = await SendRequestAsync(LazyStrings.GetString3011(), new Dictionary<string, object>{{LazyStrings.GetString2994(), token}}).ConfigureAwait(false);
            // Only this one server status deletes the token copies. Unreachable servers and other
            // rejections leave the files in place, and ClearCachedFiles keeps the last-valid time
            // and the log.
            if (result.ServerStatus == LazyStrings.GetString1954()) ClearCachedFiles();
            return result;
        }
        /// <summary>
        /// Each server has three outcomes. A returned token is verified and returned. A status
        /// accepted by LicensePolicy.ShouldTryNextEndpoint, or an exception, moves on to the next
        /// URL. Any other status is returned as a final rejection.
        /// </summary>
        private static async Task<LicenseStatus> SendRequestAsync(string action, Dictionary<string, object> payload) {
            // Overwritten by the detail or exception message of each endpoint that fails over, so
            // the final failure reports the last one.
            string lastError = LazyStrings.GetString3006();
            string[] urls = ServerUrls;
            for (int i = 0; i < urls.Length; i++) {
                string url = urls[i];
                try {
                    byte[] nonce = RandomBytes(32);
                    string assemblyHash = ComputeAssemblyHash();
                    // Writes into the caller's dictionary. Caller fields such as the token or code
                    // stay, while these standard fields are replaced on every attempt, so each
                    // server gets a new nonce and proof.
                    payload[LazyStrings.GetString1898()] = LazyStrings.GetString1899();
                    payload[LazyStrings.GetString3000()] = action;
                    payload[LazyStrings.GetString1902()] = ComputeMachineHash();
                    payload[LazyStrings.GetString3002()] = GetPluginVersion();
                    payload[LazyStrings.GetString3003()] = ToBase64Url(nonce);
                    payload[LazyStrings.GetString3004()] = BuildProof(assemblyHash, nonce);
                    // Serialized once, before the lambda, so the background task captures a fixed
                    // string rather than the dictionary.
                    string body = JsonConvert.SerializeObject(payload);
                    // The action is URL-escaped and appended after a fixed path suffix on the
                    // server base URL.
                    JObject response = await Task.Factory.StartNew(() => PostJson(url + LazyStrings.GetString2992() + Uri.EscapeDataString(action), body)).ConfigureAwait(false);
                    string status = (string)response[LazyStrings.GetString183()] ?? LazyStrings.GetString1867();
                    WriteLog(action, status, new Uri(url).Host);
                    string token = (string)response[LazyStrings.GetString2994()];
                    // A token in the response takes priority over the status field and is checked
                    // with exactly the same rules as a cached token.
                    if (!string.IsNullOrWhiteSpace(token)) {
                        LicenseStatus verified = VerifyToken(token);
                        verified.ServerStatus = status;
                        // Only a token that verifies is written to both files, and it clears any
                        // stored offline expiry. An invalid token is still returned, with the
                        // server status attached, and no other server is tried. An exception from
                        // saving lands in the catch below and moves on to the next server.
                        if (verified.IsValid) { SaveToken(token); SaveOfflineExpiry(null); }
                        return verified;
                    }
                    DateTime parsed;
                    // DateTime.TryParse returns false for a missing (null) field, giving null. A
                    // parsed value is converted to UTC before it is stored or shown.
                    DateTime? offlineUntil = DateTime.TryParse((string)response[LazyStrings.GetString3007()], out parsed) ? (DateTime?)parsed.ToUniversalTime() : null;
                    // An absent value leaves any previously saved offline expiry untouched.
                    if (offlineUntil.HasValue) SaveOfflineExpiry(offlineUntil);
                    // Customer, licence id and edition are empty strings rather than null, so
                    // consumers can read them without null checks.
                    LicenseStatus rejected = new LicenseStatus { IsValid = false, StateText = DescribeStatus(status), ServerStatus = status, Detail = (string)response[LazyStrings.GetString3008()] ?? LazyStrings.GetString3009(), NextBindUtc = offlineUntil, Customer = string.Empty, LicenseId = string.Empty, Edition = string.Empty };
                    if (LicensePolicy.ShouldTryNextEndpoint(status)) {
                        // Keeps this endpoint's detail as the message to report if every later
                        // endpoint also fails.
                        lastError = rejected.Detail;
                        continue;
                    }
                    return rejected;
                }
                catch (Exception ex) {
                    // The message is kept for the final result, but only the type name goes into
                    // the log.
                    lastError = ex.Message;
                    WriteLog(action, LazyStrings.GetString2999(), new Uri(url).Host + LazyStrings.LookupString963() + ex.GetType().Name);
                }
            }
            // Reached only when every endpoint threw or asked to fail over. This status is the one
            // LoadLicenseAsync treats as grounds for keeping a valid cached licence.
            WriteLog(action, LazyStrings.GetString2995(), lastError);
            return Failure(LazyStrings.GetString3010(), lastError, LazyStrings.GetString2995());
        }
        /// <summary>
        /// 以 JSON 正文向授权服务器发送 POST 请求；服务器返回错误码时仍解析其 JSON 正文。
        /// </summary>
        private static JObject PostJson(string url, string body) {
            try {
                using (System.Net.WebClient client = new System.Net.WebClient()) {
                    client.Encoding = Encoding.UTF8;
                    client.Headers[System.Net.HttpRequestHeader.ContentType] = LazyStrings.GetString1890();
                    client.Headers[System.Net.HttpRequestHeader.UserAgent] = LazyStrings.GetString1891() + GetPluginVersion();
                    // Synchronous upload with the method name given explicitly. A 2xx body goes
                    // straight to JSON parsing.
                    return ParseJsonResponse(client.UploadString(url, LazyStrings.GetString1892(), body));
                }
            }
            catch (System.Net.WebException ex) {
                // With no HTTP response at all, for example on a connection failure or timeout,
                // the exception is rethrown so SendRequestAsync logs it and tries the next server.
                if (ex.Response == null) throw;
                // An HTTP error status that carries a body is read and parsed like a success, so
                // the server's status and detail fields still reach the caller. A non-JSON error
                // body throws in ParseJsonResponse.
                using (System.IO.Stream stream = ex.Response.GetResponseStream())
                using (System.IO.StreamReader reader = new System.IO.StreamReader(stream, Encoding.UTF8)) {
                    return ParseJsonResponse(reader.ReadToEnd());
                }
            }
        }
        /// <summary>
        /// 解析服务器返回的 JSON 对象，非 JSON 内容视为无效响应。
        /// </summary>
        private static JObject ParseJsonResponse(string text) {
            // Null becomes empty and whitespace is trimmed, so an empty reply fails the prefix
            // check below with InvalidDataException.
            string trimmed = (text ?? string.Empty).Trim();
            if (!trimmed.StartsWith(LazyStrings.GetString1893(), StringComparison.Ordinal)) throw new System.IO.InvalidDataException(LazyStrings.GetString1894());
            // JObject.Parse still throws on malformed JSON or a non-object value. Callers treat
            // that like any other endpoint failure.
            return JObject.Parse(trimmed);
        }
        /// <summary>
        /// 校验服务器签发的授权令牌；格式固定为 base64url(payload).base64url(signature)。
        /// </summary>
        private static LicenseStatus VerifyToken(string token) {
            try {
                // The signature is checked before any JSON parsing, so an unsigned or altered
                // payload is never parsed.
                string[] parts = token.Split(new char[] { '.' });
                if (parts.Length != 2) return Failure(LazyStrings.GetString1895(), LazyStrings.GetString1896());
                // Invalid base64url throws here and the catch at the end turns it into a format
                // failure carrying the exception message.
                byte[] payload = FromBase64Url(parts[0]);
                if (!VerifySignature(payload, FromBase64Url(parts[1]))) return Failure(LazyStrings.GetString1895(), LazyStrings.GetString1897());
                JObject json = JObject.Parse(Encoding.UTF8.GetString(payload));
                if ((string)json[LazyStrings.GetString1898()] != LazyStrings.GetString1899()) return Failure(LazyStrings.GetString1900(), LazyStrings.GetString1901());
                // The machine field is compared with the same digest used in requests, so a token
                // copied from another machine fails here.
                if (!FixedTimeEquals((string)json[LazyStrings.GetString1902()], ComputeMachineHash())) return Failure(LazyStrings.GetString1903(), LazyStrings.GetString1904());
                DateTime? lastValid = LoadLastValidTime();
                // The stored time only ever moves forward and records the newest issue time seen.
                // Whether the current clock counts as rolled back is decided by
                // LicensePolicy.IsClockRollback, with a 15-minute tolerance.
                if (lastValid.HasValue && LicensePolicy.IsClockRollback(DateTime.UtcNow, lastValid.Value, TimeSpan.FromMinutes(15))) return Failure(LazyStrings.GetString1905(), LazyStrings.GetString1906(), LazyStrings.GetString1907());
                // A missing lease field yields 0, i.e. 1970-01-01 UTC, which always fails the next
                // check.
                DateTime leaseEnd = FromUnixSeconds(((long?)json[LazyStrings.GetString1908()]).GetValueOrDefault());
                // Five minutes of grace: a lease ending at 12:00 UTC is still accepted until 12:05
                // UTC.
                if (leaseEnd <= DateTime.UtcNow.AddMinutes(-5)) return Failure(LazyStrings.GetString1909(), LazyStrings.GetString1910());
                // The token's assembly hash is lowercased before comparison with the hash of the
                // DLL now loaded. A missing field uses a fixed fallback string.
                if (!FixedTimeEquals(((string)json[LazyStrings.GetString1911()] ?? LazyStrings.GetString42()).ToLowerInvariant(), ComputeAssemblyHash())) return Failure(LazyStrings.GetString1912(), LazyStrings.GetString1913());
                string licenseType = (string)json[LazyStrings.GetString1914()] ?? string.Empty;
                // Only two licence types are accepted. Any other value is passed as the failure
                // status for diagnosis.
                if (licenseType != LazyStrings.GetString1915() && licenseType != LazyStrings.GetString1889()) return Failure(LazyStrings.GetString1916(), LazyStrings.GetString1917(), licenseType);
                long expiresSeconds = ((long?)json[LazyStrings.GetString1918()]).GetValueOrDefault();
                // A missing or zero expiry becomes null. The entitlement-expiry check receives
                // that null with a 5-minute tolerance.
                DateTime? expires = expiresSeconds > 0 ? (DateTime?)FromUnixSeconds(expiresSeconds) : null;
                if (LicensePolicy.IsEntitlementExpired(DateTime.UtcNow, expires, TimeSpan.FromMinutes(5))) return Failure(LazyStrings.GetString1919(), LazyStrings.GetString1920(), LazyStrings.GetString1921());
                // Blank names are dropped and duplicates are removed case-insensitively, keeping
                // the first spelling: ["Plot", "plot", ""] becomes ["Plot"]. A field that is not
                // an array gives an empty list.
                List<string> products = (json[LazyStrings.GetString1922()] as JArray)?.Values<string>()
                    .Where(product => !string.IsNullOrWhiteSpace(product))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList() ?? new List<string>();
                if (products.Count == 0) return Failure(LazyStrings.GetString1923(), LazyStrings.GetString1924(), LazyStrings.GetString1925());
                // A missing issue time becomes 1970, which passes this check and cannot lower the
                // stored last-valid time.
                DateTime issued = FromUnixSeconds(((long?)json[LazyStrings.GetString1926()]).GetValueOrDefault());
                // Tokens claiming to be issued more than one day ahead of the local clock are
                // rejected as a clock problem.
                if (issued > DateTime.UtcNow.AddDays(1)) return Failure(LazyStrings.GetString1905(), LazyStrings.GetString1927(), LazyStrings.GetString1928());
                // Runs only after every other check passes. It happens even on the purely local
                // LoadLicense path, so an offline check can still write this file.
                SaveLastValidTime(issued);
                string expiryText = !expires.HasValue ? (licenseType == LazyStrings.GetString1889() ? LazyStrings.GetString1930() : LazyStrings.GetString1929()) : LazyStrings.GetString1931() + expires.Value.ToLocalTime().ToString(LazyStrings.GetString1932());
                // When the entitlement ends within 7 days, the reminder shows the days left
                // rounded up (2.3 days gives 3) and replaces the lease reminder. Otherwise a lease
                // ending within 24 hours gives the lease reminder.
                string reminder = BuildReminder(expires, leaseEnd);
                // The licence code is stored only in masked form. CanUnbind is false for the
                // type that is also used as the refresh action name.
                return new LicenseStatus { IsValid = true, StateText = licenseType == LazyStrings.GetString1889() ? LazyStrings.GetString1934() : LazyStrings.GetString1933(), Customer = MaskCode((string)json[LazyStrings.GetString1935()]), LicenseId = (string)json[LazyStrings.GetString1936()] ?? string.Empty, Edition = licenseType == LazyStrings.GetString1889() ? LazyStrings.GetString1938() : LazyStrings.GetString1937(), ExpiresUtc = leaseEnd, EntitlementExpiresUtc = expires, Features = products, Detail = expiryText + LazyStrings.GetString1939() + leaseEnd.ToLocalTime().ToString(LazyStrings.GetString288()) + reminder, ServerStatus = licenseType, CanUnbind = licenseType != LazyStrings.GetString1889() };
            }
            catch (Exception ex) {
                // Any exception, such as a bad cast, invalid JSON or an invalid key, becomes a
                // generic failure whose detail is the exception message.
                return Failure(LazyStrings.GetString1895(), ex.Message);
            }
        }
        /// <summary>
        /// 使用内置 RSA 公钥验证授权令牌签名。
        /// </summary>
        private static bool VerifySignature(byte[] data, byte[] signature) {
            System.Security.Cryptography.RSAParameters parameters = new System.Security.Cryptography.RSAParameters() { Modulus = Convert.FromBase64String(LazyStrings.GetString1940()), Exponent = Convert.FromBase64String(LazyStrings.GetString1941()) };
            System.Security.Cryptography.CspParameters csp = new System.Security.Cryptography.CspParameters() { ProviderType = 24 };
            // A new provider is created on every call. Turning off PersistKeyInCsp keeps the
            // imported public key out of any stored key container.
            using (System.Security.Cryptography.RSACryptoServiceProvider rsa = new System.Security.Cryptography.RSACryptoServiceProvider(csp)) {
                rsa.PersistKeyInCsp = false;
                rsa.ImportParameters(parameters);
                // The hash algorithm's OID is looked up by name, and RSACryptoServiceProvider
                // checks a PKCS#1 v1.5 signature over the raw payload bytes. A mismatch returns
                // false rather than throwing.
                return rsa.VerifyData(data, System.Security.Cryptography.CryptoConfig.MapNameToOID(LazyStrings.GetString1942()), signature);
            }
        }
        /// <summary>
        /// 获取稳定机器码，只上传摘要而不上传可识别设备序列号。
        /// 优先使用 SMBIOS 系统 UUID，读取失败时改用注册表标识或计算机名。
        /// </summary>
        private static string GetRawMachineId() {
            string uuid = ReadSmbiosUuid();
            // Each source gets its own prefix, so values from different sources never produce the
            // same raw id.
            if (!string.IsNullOrWhiteSpace(uuid)) return LazyStrings.GetString1943() + uuid;
            // A registry read error falls back to the machine name under a third prefix. Changing
            // any prefix changes the machine hash and invalidates every issued token.
            try { using (Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(LazyStrings.GetString1944())) return LazyStrings.GetString1945() + (Convert.ToString(key == null ? null : key.GetValue(LazyStrings.GetString1946())) ?? Environment.MachineName); }
            catch { return LazyStrings.GetString1947() + Environment.MachineName; }
        }
        /// <summary>
        /// 通过 Windows 系统固件表读取 SMBIOS 系统 UUID。
        /// </summary>
        private static string ReadSmbiosUuid() {
            IntPtr buffer = IntPtr.Zero;
            try
            {
                // A first call with a null buffer and size 0 returns the size the table needs.
                uint size = GetSystemFirmwareTable(FirmwareProvider, 0, IntPtr.Zero, 0);
                // Sizes outside 32 bytes to 16 MiB are refused before allocating unmanaged memory.
                if (size < 32 || size > 16777216) return null;
                buffer = Marshal.AllocHGlobal((int)size);
                // The second call must report exactly the size from the first call. Anything else
                // is treated as failure.
                if (GetSystemFirmwareTable(FirmwareProvider, 0, buffer, size) != size) return null;
                byte[] data = new byte[size];
                Marshal.Copy(buffer, data, 0, data.Length);
                // The table length is read from bytes 4 to 7 after the 8-byte header and clamped
                // to the buffer. A negative length is treated as zero.
                int end = Math.Min(data.Length, 8 + Math.Max(0, BitConverter.ToInt32(data, 4)));
                int offset = 8;
                while (offset + 4 <= end)
                {
                    int type = data[offset];
                    int length = data[offset + 1];
                    // A structure shorter than 4 bytes or running past the end stops the scan, so
                    // malformed data cannot move the offset backwards or out of range.
                    if (length < 4 || offset + length > end) break;
                    // A type 1 structure of at least 24 bytes holds the 16 UUID bytes starting 8
                    // bytes into the structure.
                    if (type == 1 && length >= 24)
                    {
                        byte[] uuid = new byte[16];
                        Buffer.BlockCopy(data, offset + 8, uuid, 0, 16);
                        bool allZero = uuid.All(value => value == 0);
                        bool allFull = uuid.All(value => value == 255);
                        // UUIDs that are all 0x00 or all 0xFF are skipped and scanning continues.
                        // The bytes are returned as upper-case hex in table order.
                        if (!allZero && !allFull) return ToHex(uuid).ToUpperInvariant();
                    }
                    // The formatted area is followed by a string set ending in two zero bytes.
                    // This walks to that pair and steps past it.
                    int next = offset + length;
                    while (next + 1 < end && (data[next] != 0 || data[next + 1] != 0)) next++;
                    offset = next + 2;
                    // Type 127 marks the end of the table, so scanning stops even if bytes remain.
                    if (type == 127) break;
                }
            }
            catch { }
            finally { if (buffer != IntPtr.Zero) Marshal.FreeHGlobal(buffer); }
            // Any failure returns null, so GetRawMachineId falls back to the registry.
            return null;
        }
        /// <summary>
        /// 返回插件版本号。
        /// </summary>
        private static string GetPluginVersion() => System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();
        /// <summary>
        /// 计算当前插件程序集 SHA-256，用于授权服务器记录受支持的发布版本。
        /// </summary>
        private static string ComputeAssemblyHash() {
            // The share flags let the DLL be hashed while another handle has it open for writing
            // or deletion. The whole file is read and hashed on every call, including once per
            // server attempt and once per verification.
            using (System.IO.FileStream stream = System.IO.File.Open(System.Reflection.Assembly.GetExecutingAssembly().Location, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read | System.IO.FileShare.Write | System.IO.FileShare.Delete)) {
                using (System.Security.Cryptography.SHA256 sha = System.Security.Cryptography.SHA256.Create()) {
                    return ToHex(sha.ComputeHash(stream));
                }
            }
        }
        /// <summary>
        /// 由程序集摘要和随机挑战串计算请求证明值。
        /// </summary>
        private static string BuildProof(string hexHash, byte[] nonce) { byte[] hash = FromHex(hexHash), buffer = new byte[hash.Length * 2 + nonce.Length]; Buffer.BlockCopy(hash, 0, buffer, 0, hash.Length); Buffer.BlockCopy(hash, 0, buffer, hash.Length, hash.Length); Buffer.BlockCopy(nonce, 0, buffer, hash.Length * 2, nonce.Length); using (System.Security.Cryptography.SHA256 sha = System.Security.Cryptography.SHA256.Create()) return ToHex(sha.ComputeHash(buffer)); }
        /// <summary>
        /// 计算字符串 SHA-256，用于构造无法逆推出机器码的证明值。
        /// </summary>
        private static string Sha256Hex(string text) { using (System.Security.Cryptography.SHA256 sha = System.Security.Cryptography.SHA256.Create()) return ToHex(sha.ComputeHash(Encoding.UTF8.GetBytes(text))); }
        /// <summary>
        /// 生成随机挑战串，防止旧请求被重复使用。
        /// </summary>
        private static byte[] RandomBytes(int length) { byte[] bytes = new byte[length]; using (System.Security.Cryptography.RandomNumberGenerator rng = System.Security.Cryptography.RandomNumberGenerator.Create()) rng.GetBytes(bytes); return bytes; }
        /// <summary>
        /// 将字节数组转换为小写十六进制字符串。
        /// </summary>
        private static string ToHex(byte[] bytes) => global::CadBatchPrint.Core.LicenseService.Hex(bytes);
        /// <summary>
        /// 将十六进制字符串解码为原始字节数组。
        /// </summary>
        private static byte[] FromHex(string hex) => Enumerable.Range(0, hex.Length / 2).Select(index => Convert.ToByte(hex.Substring(index * 2, 2), 16)).ToArray();
        /// <summary>
        /// 将数据编码为去掉尾部等号的 base64url，使其可安全放入 JSON 或 URL。
        /// </summary>
        private static string ToBase64Url(byte[] bytes) => Convert.ToBase64String(bytes).TrimEnd(new char[] { '=' }).Replace('+', '-').Replace('/', '_');
        /// <summary>
        /// 从 base64url 文本恢复原始字节，兼容服务器返回的无填充格式。
        /// </summary>
        private static byte[] FromBase64Url(string text) { string padded = text.Replace('-', '+').Replace('_', '/'); while (padded.Length % 4 != 0) padded += LazyStrings.LookupString943(); return Convert.FromBase64String(padded); }
        /// <summary>
        /// 将服务器提供的 Unix 秒级时间转换为 UTC DateTime。
        /// </summary>
        private static DateTime FromUnixSeconds(long seconds) => new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds((double)seconds);
        /// <summary>
        /// 无论成功与失败都完整比较消息摘要差异，避免以长度或字符顺序提前短路。
        /// </summary>
        private static bool FixedTimeEquals(string left, string right) { byte[] leftBytes = Encoding.UTF8.GetBytes(left ?? LazyStrings.GetString42()), rightBytes = Encoding.UTF8.GetBytes(right ?? LazyStrings.GetString42()); int diff = leftBytes.Length ^ rightBytes.Length; for (int index = 0; index < Math.Max(leftBytes.Length, rightBytes.Length); index++) diff |= (index < leftBytes.Length ? leftBytes[index] : 0) ^ (index < rightBytes.Length ? rightBytes[index] : 0); return diff == 0; }
        /// <summary>
        /// 生成脱敏授权码展示值，仅方便本机排查，不参与授权决策。
        /// </summary>
        private static string MaskCode(string code) => string.IsNullOrWhiteSpace(code) || code.Length < 7 ? LazyStrings.GetString1949() : code.Substring(0, 3) + LazyStrings.GetString1948() + code.Substring(code.Length - 4);
        /// <summary>
        /// 将服务器状态映射为用户可读的授权描述，技术状态值不直接暴露到界面。
        /// </summary>
        private static string DescribeStatus(string status) { if (status == LazyStrings.GetString1950()) return LazyStrings.GetString1951(); if (status == LazyStrings.GetString1952()) return LazyStrings.GetString1953(); if (status == LazyStrings.GetString1954()) return LazyStrings.GetString1955(); if (status == LazyStrings.GetString1921()) return LazyStrings.GetString1919(); if (status == LazyStrings.GetString1956()) return LazyStrings.GetString1957(); if (status == LazyStrings.GetString1958()) return LazyStrings.GetString1959(); return LazyStrings.GetString1960(); }
        /// <summary>
        /// 生成未验证状态时使用的统一响应对象，包括离线验签失败等本机错误。
        /// </summary>
        private static LicenseStatus Failure(string code, string message, string status = null) { return new LicenseStatus { IsValid = false, StateText = code, Detail = message, ServerStatus = status, Customer = LazyStrings.GetString42(), LicenseId = LazyStrings.GetString42(), Edition = LazyStrings.GetString42() }; }
        /// <summary>
        /// 给本机缓存结果补充离线授权到期时间。
        /// </summary>
        private static LicenseStatus WithOfflineExpiry(LicenseStatus record) { record.NextBindUtc = LoadOfflineExpiry(); return record; }
        /// <summary>
        /// 优先读取按程序集摘要命名的授权文件，为空时读取备用文件。
        /// </summary>
        private static string ReadStoredToken() { string token = ReadProtectedFile(GetCodeFilePath()); return string.IsNullOrWhiteSpace(token) ? ReadProtectedFile(GetCacheFilePath()) : token; }
        /// <summary>
        /// 读取并解密 DPAPI 授权文件，使用 LocalMachine 作用域。
        /// </summary>
        private static string ReadProtectedFile(string path) { try { return System.IO.File.Exists(path) ? Encoding.UTF8.GetString(System.Security.Cryptography.ProtectedData.Unprotect(System.IO.File.ReadAllBytes(path), Entropy, System.Security.Cryptography.DataProtectionScope.LocalMachine)) : null; } catch { return null; } }
        /// <summary>
        /// 加密授权令牌后同时保存到主文件和备用文件。
        /// </summary>
        private static void SaveToken(string token) { System.IO.Directory.CreateDirectory(GetDataDirectory()); byte[] protectedBytes = System.Security.Cryptography.ProtectedData.Protect(Encoding.UTF8.GetBytes(token), Entropy, System.Security.Cryptography.DataProtectionScope.LocalMachine); WriteFileAtomic(GetCodeFilePath(), protectedBytes); WriteFileAtomic(GetCacheFilePath(), protectedBytes); }
        /// <summary>
        /// 以进程 ID 和 GUID 命名临时文件，降低并发写入冲突。
        /// </summary>
        private static void WriteFileAtomic(string path, byte[] bytes) { string tempPath = path + LazyStrings.GetString1506() + GetProcessId().ToString() + LazyStrings.GetString1506() + Guid.NewGuid().ToString() + LazyStrings.GetString1507(); try { System.IO.File.WriteAllBytes(tempPath, bytes); if (System.IO.File.Exists(path)) System.IO.File.Replace(tempPath, path, null); else System.IO.File.Move(tempPath, path); } finally { try { if (System.IO.File.Exists(tempPath)) System.IO.File.Delete(tempPath); } catch { } } }
        /// <summary>
        /// 获取当前进程 ID，失败时返回 0 作为文件名的无害占位值。
        /// </summary>
        private static int GetProcessId() { try { return System.Diagnostics.Process.GetCurrentProcess().Id; } catch { return 0; } }
        /// <summary>
        /// 仅清理本插件自己的授权缓存文件和临时写入文件；不删除时间锁或日志。
        /// </summary>
        private static void ClearCachedFiles() { try { if (!System.IO.Directory.Exists(GetDataDirectory())) return; foreach (string file in System.IO.Directory.GetFiles(GetDataDirectory(), LazyStrings.GetString1961(), System.IO.SearchOption.TopDirectoryOnly)) { string name = System.IO.Path.GetFileName(file); if (string.Equals(name, LazyStrings.GetString1874(), StringComparison.OrdinalIgnoreCase) || (name.StartsWith(LazyStrings.GetString1871(), StringComparison.OrdinalIgnoreCase) && name.EndsWith(LazyStrings.GetString1872(), StringComparison.OrdinalIgnoreCase))) System.IO.File.Delete(file); } } catch { } }
        /// <summary>
        /// 保存或清除本机离线授权到期时间。
        /// </summary>
        private static void SaveOfflineExpiry(DateTime? expiry) { try { System.IO.Directory.CreateDirectory(GetDataDirectory()); if (expiry.HasValue) System.IO.File.WriteAllText(GetOfflineExpiryPath(), expiry.Value.ToUniversalTime().ToString(LazyStrings.GetString81()), Encoding.ASCII); else if (System.IO.File.Exists(GetOfflineExpiryPath())) System.IO.File.Delete(GetOfflineExpiryPath()); } catch { } }
        /// <summary>
        /// 读取本机保存的离线授权到期时间。
        /// </summary>
        private static DateTime? LoadOfflineExpiry() { try { if (System.IO.File.Exists(GetOfflineExpiryPath()) && DateTime.TryParse(System.IO.File.ReadAllText(GetOfflineExpiryPath()), out DateTime expiry) && expiry.ToUniversalTime() > DateTime.UtcNow) return expiry.ToUniversalTime(); if (System.IO.File.Exists(GetOfflineExpiryPath())) System.IO.File.Delete(GetOfflineExpiryPath()); } catch { } return null; }
        /// <summary>
        /// 保存本机最近一次有效授权时间。该时间不随系统时间回调而自动减小。
        /// </summary>
        private static void SaveLastValidTime(DateTime time) { try { DateTime utc = time.ToUniversalTime(); DateTime? current = LoadLastValidTime(); if (current.HasValue && current.Value >= utc) return; System.IO.Directory.CreateDirectory(GetDataDirectory()); byte[] protectedBytes = System.Security.Cryptography.ProtectedData.Protect(Encoding.ASCII.GetBytes(utc.ToString(LazyStrings.GetString81())), Entropy, System.Security.Cryptography.DataProtectionScope.LocalMachine); string tempPath = GetLastValidTimePath() + LazyStrings.GetString1507(); System.IO.File.WriteAllBytes(tempPath, protectedBytes); if (System.IO.File.Exists(GetLastValidTimePath())) System.IO.File.Replace(tempPath, GetLastValidTimePath(), null); else System.IO.File.Move(tempPath, GetLastValidTimePath()); } catch { } }
        /// <summary>
        /// 读取本机最近一次有效授权时间。
        /// </summary>
        private static DateTime? LoadLastValidTime() { try { if (!System.IO.File.Exists(GetLastValidTimePath())) return null; string text = Encoding.ASCII.GetString(System.Security.Cryptography.ProtectedData.Unprotect(System.IO.File.ReadAllBytes(GetLastValidTimePath()), Entropy, System.Security.Cryptography.DataProtectionScope.LocalMachine)); return DateTime.TryParse(text, out DateTime time) ? (DateTime?)time.ToUniversalTime() : null; } catch { return null; } }
        /// <summary>
        /// 生成联网续期或离线宽限期的人类可读提醒。
        /// </summary>
        private static string BuildReminder(DateTime? expires, DateTime leaseEnd) { if (expires.HasValue) { TimeSpan remaining = expires.Value - DateTime.UtcNow; if (remaining.TotalDays <= 7) return LazyStrings.GetString1962() + Math.Max(0, (int)Math.Ceiling(remaining.TotalDays)).ToString() + LazyStrings.GetString1963(); } return (leaseEnd - DateTime.UtcNow).TotalHours <= 24 ? LazyStrings.GetString1964() : string.Empty; }
        /// <summary>
        /// 将授权过程写入本机日志，超过 1 MiB 时保留旧日志并重新开始；日志不含验证码。
        /// </summary>
        public static void WriteLog(string action, string status, string detail) { try { System.IO.Directory.CreateDirectory(GetDataDirectory()); if (System.IO.File.Exists(GetLogPath()) && new System.IO.FileInfo(GetLogPath()).Length > 1048576) { string backupPath = GetLogPath() + LazyStrings.GetString1965(); if (System.IO.File.Exists(backupPath)) System.IO.File.Delete(backupPath); System.IO.File.Move(GetLogPath(), backupPath); } string text = (detail ?? string.Empty).Replace(LazyStrings.GetString1743(), LazyStrings.GetString78()).Replace(LazyStrings.GetString27(), LazyStrings.GetString78()); if (text.Length > 240) text = text.Substring(0, 240); string machineTail = ComputeMachineHash().Length > 8 ? ComputeMachineHash().Substring(ComputeMachineHash().Length - 8) : ComputeMachineHash(); System.IO.File.AppendAllText(GetLogPath(), DateTime.UtcNow.ToString() + LazyStrings.GetString1966() + action + LazyStrings.GetString1967() + status + LazyStrings.GetString1968() + GetPluginVersion() + LazyStrings.GetString1969() + machineTail + LazyStrings.GetString1970() + text + Environment.NewLine, Encoding.UTF8); } catch { } }
        /// <summary>
        /// Extra DPAPI entropy used for every protect and unprotect call. With a different value,
        /// existing token and time files no longer decrypt: the read methods then return null and
        /// the licence reads as missing.
        /// </summary>
        private static readonly byte[] Entropy = Encoding.UTF8.GetBytes(LazyStrings.GetString1971());
        /// <summary>
        /// Order matters: both SendRequestAsync and ReportToServersAsync try the first entry first.
        /// Endpoint paths are appended by plain string concatenation, so each entry must accept
        /// those suffixes directly.
        /// </summary>
        private static readonly string[] ServerUrls = new string[]{LazyStrings.GetString1972(), LazyStrings.GetString1973()};
    }
}
