/*
 * Wraps the client's calls to a translation, quota and payment server, and to a separate wxpay
 * order endpoint, in one class. The class holds a shared HttpClient, the server base URL, a hashed
 * machine fingerprint and an optional user token. Most server requests are signed by
 * GenerateAuthHeaders, which runs HMAC-SHA256 over a timestamp, a fresh nonce and the exact JSON
 * body. Most also add a Bearer header once LoginAsync or SetUserToken has stored a token. Every
 * async method except TranslateAsync catches its exceptions and reports failure through a result
 * object, a false or an empty list, while TranslateAsync maps failures to typed exceptions. The
 * wxpay calls use their own key and root set through SetWxPayApiKey and carry no signature
 * headers.
 */
using System;
using System.Collections.Generic;
using System.Management;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace EvbeVio.Services
{
    /// <summary>
    /// 服务器API调用服务 - 用于云端翻译
    /// </summary>
    public class ServerApiService
    {
        /// <summary>
        /// One HttpClient per service instance is reused for every request, the wxpay calls
        /// included, and its timeout is set once in the constructor.
        /// </summary>
        private readonly HttpClient _httpClient;
        /// <summary>
        /// Stored without a trailing slash, so every path below can be appended as "/api/..."
        /// without producing a double slash.
        /// </summary>
        private readonly string _baseUrl;
        /// <summary>
        /// Computed once in the constructor and sent to identify this machine in the quota, usage,
        /// consume, login and translate requests.
        /// </summary>
        private readonly string _machineFingerprint;
        /// <summary>
        /// Optional; every use goes through ?., so a null logger simply turns logging off.
        /// </summary>
        private readonly ILogger _logger;

        /// <summary>
        /// Key for GenerateSignature; the server must hold the same key for an X-Signature value to
        /// match.
        /// </summary>
        private const string API_SECRET_KEY = "YOUR_API_SECRET_KEY";
        private const int SIGNATURE_EXPIRE_SECONDS = 300;
        /// <summary>
        /// Root for CreateWxPayOrderAsync and QueryWxPayOrderStatusAsync; SetWxPayApiKey can
        /// replace it.
        /// </summary>
        private string _wxPayBaseUrl = "https://pay.example/api/v3/wxpay";

        /// <summary>
        /// Stored by LoginAsync or SetUserToken and set to null by Logout; every check uses
        /// string.IsNullOrEmpty, so null and empty both mean no token is sent.
        /// </summary>
        private string _userToken = string.Empty; // 用户登录Token

        /// <summary>
        /// 服务器的微信支付API Key
        /// </summary>
        private string _wxPayApiKey = string.Empty;

        /// <summary>
        /// 初始化服务器API服务
        /// </summary>
        /// <param name="baseUrl">服务器地址，如 http://localhost:8000 或 http://your-server.com</param>
        /// <param name="logger">日志服务(可选)</param>
        public ServerApiService(string baseUrl, ILogger logger = null)
        {
            // TrimEnd removes any number of trailing slashes, e.g. a root ending in "//" loses
            // both; a null baseUrl throws here.
            _baseUrl = baseUrl.TrimEnd('/');
            _logger = logger;
            // The fingerprint is fixed for the lifetime of this instance and exposed through
            // MachineFingerprint.
            _machineFingerprint = GenerateMachineFingerprint();
            _httpClient = new HttpClient();
            // The five-minute limit applies to every request sent through this client, not only
            // translation; a request that runs longer ends in an exception that each method's
            // catch handles.
            _httpClient.Timeout = TimeSpan.FromMinutes(5);

            _logger?.Log($"机器指纹: {_machineFingerprint}");
        }

        /// <summary>
        /// 生成API签名
        /// </summary>
        private string GenerateSignature(string timestamp, string nonce, string requestBody)
        {
            // The signed message is timestamp, nonce and body joined by colons; a GET passes an
            // empty body, so its message ends with a colon, e.g. "T:N:". The body must be the
            // exact string sent, since any reformatting changes the hash.
            var message = $"{timestamp}:{nonce}:{requestBody}";
            var keyBytes = Encoding.UTF8.GetBytes(API_SECRET_KEY);
            var messageBytes = Encoding.UTF8.GetBytes(message);

            using (var hmac = new HMACSHA256(keyBytes))
            {
                var hashBytes = hmac.ComputeHash(messageBytes);
                // BitConverter gives uppercase pairs such as "A1-0F"; removing the dashes and
                // lowering yields a 64-character lowercase hex string for the 32-byte HMAC-SHA256
                // result.
                return BitConverter.ToString(hashBytes).Replace("-", "").ToLower();
            }
        }

        /// <summary>
        /// 生成随机nonce
        /// </summary>
        private string GenerateNonce()
        {
            // Sixteen random bytes become a 32-character lowercase hex nonce after the same dash
            // stripping as the signature.
            var bytes = new byte[16];
            // RandomNumberGenerator is a cryptographic source, so two requests made within the
            // same second are not expected to share a nonce.
            using (var rng = RandomNumberGenerator.Create())
            {
                rng.GetBytes(bytes);
            }
            return BitConverter.ToString(bytes).Replace("-", "").ToLower();
        }

        /// <summary>
        /// 生成签名头
        /// </summary>
        private Dictionary<string, string> GenerateAuthHeaders(string requestBody)
        {
            // Unix time in whole seconds, as a decimal string. The same timestamp and nonce
            // strings go into both the signature and the headers, so they must not be regenerated
            // between the two.
            var timestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString();
            var nonce = GenerateNonce();
            var signature = GenerateSignature(timestamp, nonce, requestBody);

            // Each caller copies these three entries onto its own HttpRequestMessage rather than
            // DefaultRequestHeaders, so concurrent requests never share signature headers.
            return new Dictionary<string, string>
            {
                { "X-Timestamp", timestamp },
                { "X-Nonce", nonce },
                { "X-Signature", signature }
            };
        }

        /// <summary>
        /// 生成机器指纹(基于CPU、主板、硬盘序列号等)
        /// </summary>
        private string GenerateMachineFingerprint()
        {
            try
            {
                var hardwareInfo = new StringBuilder();

                // Each lookup returns the first usable value of its WMI class or "Unknown". The
                // joined string is then "cpu-board-disk", or "Unknown-Unknown-Unknown" when
                // nothing is readable, and every machine in that state gets the same fingerprint.
                var cpuId = GetWmiProperty("Win32_Processor", "ProcessorId");
                var mbSerial = GetWmiProperty("Win32_BaseBoard", "SerialNumber");
                var diskSerial = GetWmiProperty("Win32_DiskDrive", "SerialNumber");

                hardwareInfo.Append($"{cpuId}-{mbSerial}-{diskSerial}");

                using (var sha256 = SHA256.Create())
                {
                    var hash = sha256.ComputeHash(Encoding.UTF8.GetBytes(hardwareInfo.ToString()));
                    // A 32-byte SHA-256 hash encodes to 44 Base64 characters and the first 16 are
                    // kept, so the fingerprint can contain '+' or '/' and is URL-escaped before it
                    // goes into query strings.
                    return Convert.ToBase64String(hash).Substring(0, 16);
                }
            }
            catch
            {
                // GetWmiProperty absorbs its own errors, so this path runs only when something
                // else in the try fails. The fallback mixes in part of a new GUID, so it differs
                // each time a service instance is constructed.
                var fallback = Environment.MachineName + "-" + Guid.NewGuid().ToString("N").Substring(0, 8);
                using (var sha256 = SHA256.Create())
                {
                    var hash = sha256.ComputeHash(Encoding.UTF8.GetBytes(fallback));
                    // Same hash and 16-character truncation as the main path, so the fingerprint
                    // has the same format whichever path produced it.
                    return Convert.ToBase64String(hash).Substring(0, 16);
                }
            }
        }

        /// <summary>
        /// 通过WMI获取硬件信息
        /// </summary>
        private string GetWmiProperty(string className, string propertyName)
        {
            try
            {
                // Only the requested property is selected; className and propertyName are fixed
                // literals passed by GenerateMachineFingerprint.
                using (var searcher = new ManagementObjectSearcher($"SELECT {propertyName} FROM {className}"))
                {
                    // A class such as Win32_DiskDrive can return several instances, and the loop
                    // takes the first with a usable value, so which disk is used depends on WMI
                    // enumeration order.
                    foreach (ManagementObject obj in searcher.Get())
                    {
                        var value = obj[propertyName]?.ToString();
                        // Empty values and the board placeholder text are skipped and the next
                        // instance is tried; if none qualifies, the loop ends and the method falls
                        // through to "Unknown".
                        if (!string.IsNullOrEmpty(value) && value != "To be filled by O.E.M.")
                        {
                            return value;
                        }
                    }
                }
            }
            catch { }

            // Returned both when no instance qualifies and when the WMI query throws, so callers
            // cannot tell the two apart.
            return "Unknown";
        }

        /// <summary>
        /// 获取机器指纹(用于UI显示)
        /// </summary>
        public string MachineFingerprint => _machineFingerprint;

        /// <summary>
        /// 获取API地址(用于初始化微信支付客户端)
        /// </summary>
        public string BaseUrl => _baseUrl;

        /// <summary>
        /// 获取剩余图纸额度(试用+用户,三级显示)
        /// </summary>
        public async Task<QuotaCheckResult> CheckQuotaAsync()
        {
            // Sends a signed GET with the escaped fingerprint and, when logged in, the Bearer
            // token. Every failure becomes a QuotaCheckResult with HasQuota false and a message
            // rather than an exception.
            try
            {
                // Every GET here is signed over an empty string because it has no body.
                var headers = GenerateAuthHeaders("");
                // Escaping is needed because the Base64 fingerprint can contain '+', which a query
                // string would otherwise read as a space.
                var encodedFingerprint = Uri.EscapeDataString(_machineFingerprint);
                var url = $"{_baseUrl}/api/quota/check?machine_fingerprint={encodedFingerprint}";
                
                _logger?.Log($"CheckQuotaAsync: Token是否存在={!string.IsNullOrEmpty(_userToken)}");
                
                var request = new HttpRequestMessage(HttpMethod.Get, url);
                request.Headers.TryAddWithoutValidation("X-Timestamp", headers["X-Timestamp"]);
                request.Headers.TryAddWithoutValidation("X-Nonce", headers["X-Nonce"]);
                request.Headers.TryAddWithoutValidation("X-Signature", headers["X-Signature"]);
                
                if (!string.IsNullOrEmpty(_userToken))
                {
                    // TryAddWithoutValidation skips header format checks, so the token string is
                    // sent as stored instead of causing an exception.
                    request.Headers.TryAddWithoutValidation("Authorization", $"Bearer {_userToken}");
                    _logger?.Log($"CheckQuotaAsync: Authorization header已设置");
                }
                else
                {
                    _logger?.Log($"CheckQuotaAsync: 未登录状态");
                }

                // SendAsync completes normally for any status code; only transport failures and
                // the timeout throw, which is why the status checks follow.
                var response = await _httpClient.SendAsync(request);
                var content = await response.Content.ReadAsStringAsync();

                if (response.IsSuccessStatusCode)
                {
                    var result = JsonConvert.DeserializeObject<ApiResponse<QuotaResponseData>>(content);
                    // If the body does not parse, result is null, result?.Code is null and null !=
                    // 200 is true, so the short-circuit returns before result.Data is read.
                    if (result?.Code != 200 || result.Data == null)
                    {
                        return new QuotaCheckResult
                        {
                            HasQuota = false,
                            Message = result?.Message ?? "检查额度失败"
                        };
                    }
                    
                    var data = result.Data;
                    // HasQuota depends on RemainingDrawings alone, e.g. 0 gives false and 3 gives
                    // true. RemainingFreeDrawings is filled from FreeUsed, and
                    // RemainingUserDrawings and RemainingDrawings carry the same value.
                    return new QuotaCheckResult
                    {
                        HasQuota = data.RemainingDrawings > 0,
                        RemainingFreeDrawings = data.FreeUsed,
                        RemainingUserDrawings = data.RemainingDrawings,
                        RemainingDrawings = data.RemainingDrawings,
                        IsLoggedIn = data.IsLoggedIn,
                        IsPermanent = data.IsPermanent,
                        Message = "检查额度成功"
                    };
                }
                else
                {
                    // Non-success replies are read as an ErrorResponse; a body that is not valid
                    // JSON throws here and ends in the catch below.
                    var error = JsonConvert.DeserializeObject<ErrorResponse>(content);
                    return new QuotaCheckResult
                    {
                        HasQuota = false,
                        Message = error?.Detail ?? "检查额度失败"
                    };
                }
            }
            catch (Exception ex)
            {
                _logger?.Log($"检查额度失败: {ex.Message}");
                // Transport, timeout and JSON errors all land here, so callers see HasQuota false
                // for an unreachable server just as for an exhausted quota.
                return new QuotaCheckResult { HasQuota = false, Message = $"翻译服务失败: {ex.Message}" };
            }
        }

        /// <summary>
        /// 验证用户Token是否有效
        /// </summary>
        public async Task<bool> CheckTokenValidAsync()
        {
            try
            {
                // No request is made without a stored token; the method answers false at once.
                if (string.IsNullOrEmpty(_userToken))
                    return false;

                var headers = GenerateAuthHeaders("");
                // Unlike the other calls, this one puts the token, escaped, in the query string
                // rather than in an Authorization header.
                var encodedToken = Uri.EscapeDataString(_userToken);
                var url = $"{_baseUrl}/api/auth/check?token={encodedToken}";
                
                var request = new HttpRequestMessage(HttpMethod.Get, url);
                request.Headers.TryAddWithoutValidation("X-Timestamp", headers["X-Timestamp"]);
                request.Headers.TryAddWithoutValidation("X-Nonce", headers["X-Nonce"]);
                request.Headers.TryAddWithoutValidation("X-Signature", headers["X-Signature"]);

                var response = await _httpClient.SendAsync(request);
                // Only the status code decides the result and the body is never read: any 2xx
                // counts as valid, while any other status or a network error counts as invalid.
                return response.IsSuccessStatusCode;
            }
            catch (Exception ex)
            {
                _logger?.Log($"检查Token有效性失败: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// 云端翻译DWG图纸
        /// </summary>
        public async Task<List<string>> TranslateAsync(List<string> texts, string targetLanguage, string drawingName = "unknown.dwg", int? totalTexts = null)
        {
            try
            {
                // Token falls back to an empty string when _userToken is null, e.g. after Logout,
                // so the request body never carries a null token.
                var requestData = new TranslateRequest
                {
                    MachineFingerprint = _machineFingerprint,
                    DrawingName = drawingName,
                    Texts = texts,
                    TargetLanguage = targetLanguage,
                    Token = _userToken ?? string.Empty,
                    TotalTexts = totalTexts
                };

                var requestBody = JsonConvert.SerializeObject(requestData);
                // The signature covers requestBody, the same string placed in the StringContent
                // below, so the body must not be re-serialized between these steps.
                var headers = GenerateAuthHeaders(requestBody);

                var request = new HttpRequestMessage(HttpMethod.Post, $"{_baseUrl}/api/translate");
                request.Content = new StringContent(requestBody, Encoding.UTF8, "application/json");
                request.Headers.TryAddWithoutValidation("X-Timestamp", headers["X-Timestamp"]);
                request.Headers.TryAddWithoutValidation("X-Nonce", headers["X-Nonce"]);
                request.Headers.TryAddWithoutValidation("X-Signature", headers["X-Signature"]);
                if (!string.IsNullOrEmpty(_userToken))
                {
                    request.Headers.TryAddWithoutValidation("Authorization", $"Bearer {_userToken}");
                }

                var response = await _httpClient.SendAsync(request);
                var content = await response.Content.ReadAsStringAsync();

                if (response.IsSuccessStatusCode)
                {
                    var result = JsonConvert.DeserializeObject<ApiResponse<TranslationResult>>(content);
                    // A 2xx reply can still carry a failure code inside the envelope. An envelope
                    // code of 403 becomes NoQuotaException, and any other code that is not 200
                    // becomes a plain Exception.
                    if (result?.Code != 200)
                    {
                        if (result?.Code == 403)
                            throw new NoQuotaException(result?.Message ?? "额度不足，请登录或购买");
                        throw new Exception(result?.Message ?? "翻译失败");
                    }

                    // A success envelope without Data or Translations yields an empty list rather
                    // than null.
                    return result.Data?.Translations ?? new List<string>();
                }
                else if (response.StatusCode == System.Net.HttpStatusCode.PaymentRequired)
                {
                    // HTTP 402 is handled like the envelope's 403: a NoQuotaException carrying the
                    // server's detail text or a default message.
                    var error = JsonConvert.DeserializeObject<ErrorResponse>(content);
                    throw new NoQuotaException(error?.Detail ?? "额度不足，请购买");
                }
                else if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                {
                    // 401 ignores the body and always uses a fixed message; the stored token is
                    // left in place.
                    throw new UnauthorizedException("登录已过期，请重新登录");
                }
                else if (response.StatusCode == System.Net.HttpStatusCode.TooManyRequests)
                {
                    var error = JsonConvert.DeserializeObject<ErrorResponse>(content);
                    // 429 becomes a RateLimitException with the server's detail and 5 as its
                    // second argument.
                    throw new RateLimitException(error?.Detail ?? "请求太频繁，请稍后再试", 5);
                }
                else
                {
                    var error = JsonConvert.DeserializeObject<ErrorResponse>(content);
                    // Every other status becomes a plain Exception, which the general catch below
                    // logs and rethrows.
                    throw new Exception(error?.Detail ?? "翻译失败");
                }
            }
            catch (NoQuotaException)
            {
                // Catch clauses are tried in order, so the three typed exceptions are rethrown
                // unchanged and unlogged before the general handler can see them.
                throw;
            }
            catch (UnauthorizedException)
            {
                throw;
            }
            catch (RateLimitException)
            {
                throw;
            }
            catch (Exception ex)
            {
                // Only generic failures are logged; "throw;" rethrows the same exception and keeps
                // its original stack trace.
                _logger?.Log($"翻译失败: {ex.Message}");
                throw;
            }
        }

        /// <summary>
        /// 发送验证码
        /// </summary>
        public async Task<bool> SendVerificationCodeAsync(string phone)
        {
            try
            {
                // The anonymous object serializes to a body with a single "phone" field, and that
                // string is also what the signature covers.
                var requestBody = JsonConvert.SerializeObject(new { phone });
                var headers = GenerateAuthHeaders(requestBody);

                var request = new HttpRequestMessage(HttpMethod.Post, $"{_baseUrl}/api/auth/send-code");
                request.Content = new StringContent(requestBody, Encoding.UTF8, "application/json");
                request.Headers.TryAddWithoutValidation("X-Timestamp", headers["X-Timestamp"]);
                request.Headers.TryAddWithoutValidation("X-Nonce", headers["X-Nonce"]);
                request.Headers.TryAddWithoutValidation("X-Signature", headers["X-Signature"]);

                var response = await _httpClient.SendAsync(request);
                // Success is judged by HTTP status only; the envelope Code is not checked, unlike
                // in LoginAsync.
                return response.IsSuccessStatusCode;
            }
            catch (Exception ex)
            {
                _logger?.Log($"发送验证码失败: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// 登录
        /// </summary>
        public async Task<LoginResult> LoginAsync(string phone, string code)
        {
            try
            {
                // Anonymous-object property names serialize as written, which is why these keys
                // are spelled in snake_case.
                var requestBody = JsonConvert.SerializeObject(new
                {
                    phone = phone,
                    code = code,
                    machine_fingerprint = _machineFingerprint
                });
                var headers = GenerateAuthHeaders(requestBody);

                var request = new HttpRequestMessage(HttpMethod.Post, $"{_baseUrl}/api/auth/login");
                request.Content = new StringContent(requestBody, Encoding.UTF8, "application/json");
                request.Headers.TryAddWithoutValidation("X-Timestamp", headers["X-Timestamp"]);
                request.Headers.TryAddWithoutValidation("X-Nonce", headers["X-Nonce"]);
                request.Headers.TryAddWithoutValidation("X-Signature", headers["X-Signature"]);

                var response = await _httpClient.SendAsync(request);
                var content = await response.Content.ReadAsStringAsync();

                if (response.IsSuccessStatusCode)
                {
                    _logger?.Log($"[LoginAsync] 收到响应: 长度={content.Length}");
                    var result = JsonConvert.DeserializeObject<ApiResponse<LoginResponse>>(content);
                    _logger?.Log($"[LoginAsync] 解析后 - Code: {result?.Code}, Message: {result?.Message}, Data为null: {result?.Data == null}");
                    // The envelope needs Code 200 and Data; otherwise the server's message is
                    // returned and the stored token stays as it was.
                    if (result?.Code != 200 || result.Data == null)
                    {
                        return new LoginResult { Success = false, Message = result?.Message ?? "登录失败" };
                    }
                    
                    var data = result.Data;
                    // Storing the token here is what makes later calls add the Bearer header. A
                    // null Token in the reply is stored as null, which the IsNullOrEmpty checks
                    // treat as logged out, while the returned LoginResult gets an empty string.
                    _userToken = data.Token;
                    _logger?.Log($"[LoginAsync] Data解析后 - Token长度: {data.Token?.Length ?? 0}, RemainingDrawings: {data.RemainingDrawings}");
                    return new LoginResult
                    {
                        Success = true,
                        Token = data.Token ?? string.Empty,
                        RemainingDrawings = data.RemainingDrawings,
                        IsPermanent = data.IsPermanent
                    };
                }
                else
                {
                    var error = JsonConvert.DeserializeObject<ErrorResponse>(content);
                    return new LoginResult { Success = false, Message = error?.Detail ?? "登录失败" };
                }
            }
            catch (Exception ex)
            {
                _logger?.Log($"登录失败: {ex.Message}");
                // Connection errors also return a failed LoginResult, and _userToken is not
                // changed on any failure path.
                return new LoginResult { Success = false, Message = $"连接失败: {ex.Message}" };
            }
        }

        /// <summary>
        /// 购买图纸额度(用户)
        /// </summary>
        public async Task<bool> PurchaseQuotaAsync(int drawings, string orderId)
        {
            try
            {
                // drawings and orderId are sent as given; this method applies no range or format
                // check to either.
                var requestBody = JsonConvert.SerializeObject(new
                {
                    drawings = drawings,
                    order_id = orderId
                });
                var headers = GenerateAuthHeaders(requestBody);

                var request = new HttpRequestMessage(HttpMethod.Post, $"{_baseUrl}/api/quota/purchase");
                request.Content = new StringContent(requestBody, Encoding.UTF8, "application/json");
                request.Headers.TryAddWithoutValidation("X-Timestamp", headers["X-Timestamp"]);
                request.Headers.TryAddWithoutValidation("X-Nonce", headers["X-Nonce"]);
                request.Headers.TryAddWithoutValidation("X-Signature", headers["X-Signature"]);
                if (!string.IsNullOrEmpty(_userToken))
                {
                    request.Headers.TryAddWithoutValidation("Authorization", $"Bearer {_userToken}");
                }

                var response = await _httpClient.SendAsync(request);
                // Returns only whether the HTTP status was 2xx; the body and any envelope code are
                // ignored.
                return response.IsSuccessStatusCode;
            }
            catch (Exception ex)
            {
                _logger?.Log($"购买额度失败: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// 扣除图纸额度（翻译图纸时调用，优先扣除未登录用户额度）
        /// </summary>
        public async Task<ConsumeQuotaResult> ConsumeQuotaAsync(string drawingName = "unknown.dwg")
        {
            try
            {
                // The fingerprint is sent whether or not a token is stored; the Bearer header,
                // when present, is the only difference in the request.
                var requestBody = JsonConvert.SerializeObject(new
                {
                    machine_fingerprint = _machineFingerprint,
                    drawing_name = drawingName
                });
                var headers = GenerateAuthHeaders(requestBody);

                var request = new HttpRequestMessage(HttpMethod.Post, $"{_baseUrl}/api/quota/consume");
                request.Content = new StringContent(requestBody, Encoding.UTF8, "application/json");
                request.Headers.TryAddWithoutValidation("X-Timestamp", headers["X-Timestamp"]);
                request.Headers.TryAddWithoutValidation("X-Nonce", headers["X-Nonce"]);
                request.Headers.TryAddWithoutValidation("X-Signature", headers["X-Signature"]);
                if (!string.IsNullOrEmpty(_userToken))
                {
                    request.Headers.TryAddWithoutValidation("Authorization", $"Bearer {_userToken}");
                }

                var response = await _httpClient.SendAsync(request);
                var content = await response.Content.ReadAsStringAsync();

                if (response.IsSuccessStatusCode)
                {
                    var result = JsonConvert.DeserializeObject<ApiResponse<ConsumeQuotaResponse>>(content);
                    // Success needs a 2xx status plus an envelope with Code 200 and Data; every
                    // other outcome falls through to the logged failure below.
                    if (result?.Code == 200 && result.Data != null)
                    {
                        return new ConsumeQuotaResult
                        {
                            Success = true,
                            RemainingDrawings = result.Data.RemainingDrawings,
                            IsLoggedIn = result.Data.IsLoggedIn
                        };
                    }
                }

                _logger?.Log($"扣除额度失败: {content}");
                // The failure result carries no message or counts, so callers learn only that the
                // consume did not succeed.
                return new ConsumeQuotaResult { Success = false };
            }
            catch (Exception ex)
            {
                _logger?.Log($"扣除额度失败: {ex.Message}");
                return new ConsumeQuotaResult { Success = false };
            }
        }

        /// <summary>
        /// 获取用量明细
        /// </summary>
        public async Task<UsageDetailResult> GetUsageDetailAsync(int page = 1, int pageSize = 20)
        {
            try
            {
                var headers = GenerateAuthHeaders("");
                var encodedFingerprint = Uri.EscapeDataString(_machineFingerprint);
                // page and pageSize default to 1 and 20 and are sent as given, with no bounds
                // checked here.
                var url = $"{_baseUrl}/api/quota/usage?machine_fingerprint={encodedFingerprint}&page={page}&page_size={pageSize}";
                
                _logger?.Log($"GetUsageDetailAsync: page={page}, pageSize={pageSize}, fingerprint={_machineFingerprint}, url={url}");
                
                var request = new HttpRequestMessage(HttpMethod.Get, url);
                request.Headers.TryAddWithoutValidation("X-Timestamp", headers["X-Timestamp"]);
                request.Headers.TryAddWithoutValidation("X-Nonce", headers["X-Nonce"]);
                request.Headers.TryAddWithoutValidation("X-Signature", headers["X-Signature"]);
                if (!string.IsNullOrEmpty(_userToken))
                {
                    request.Headers.TryAddWithoutValidation("Authorization", $"Bearer {_userToken}");
                }

                var response = await _httpClient.SendAsync(request);
                var content = await response.Content.ReadAsStringAsync();
                
                // The log keeps at most the first 200 characters, e.g. a 1500-character reply is
                // cut to 200 while a 120-character one is logged whole.
                _logger?.Log($"GetUsageDetailAsync 响应: 状态码={response.StatusCode}, 内容={content.Substring(0, Math.Min(200, content.Length))}");

                if (response.IsSuccessStatusCode)
                {
                    var result = JsonConvert.DeserializeObject<ApiResponse<UsageDetailResponse>>(content);
                    if (result?.Code == 200 && result.Data != null)
                    {
                        _logger?.Log($"GetUsageDetailAsync 成功: 文件数={result.Data.Total}, 总翻译次数={result.Data.TotalTranslations}, items={result.Data.Items?.Count ?? 0}");
                        return new UsageDetailResult
                        {
                            Success = true,
                            Items = result.Data.Items ?? new List<UsageDetailItem>(),
                            Total = result.Data.Total,
                            TotalTranslations = result.Data.TotalTranslations,
                            Page = result.Data.Page,
                            PageSize = result.Data.PageSize,
                            TotalPages = result.Data.TotalPages
                        };
                    }
                    _logger?.Log($"GetUsageDetailAsync: code={result?.Code}, data={result?.Data != null}");
                }

                // Reached both for non-2xx statuses and for 2xx replies whose envelope failed; the
                // full body is logged in either case.
                _logger?.Log($"获取用量明细失败: HTTP {response.StatusCode}, {content}");
                return new UsageDetailResult { Success = false };
            }
            catch (Exception ex)
            {
                _logger?.Log($"获取用量明细失败: {ex.Message}");
                return new UsageDetailResult { Success = false };
            }
        }

        /// <summary>
        /// 保存用户Token(登录后使用)
        /// </summary>
        public void SetUserToken(string token)
        {
            // Replaces the token used by all later requests without any check;
            // CheckTokenValidAsync can ask the server whether the token is still accepted.
            _userToken = token;
        }

        /// <summary>
        /// 获取用户Token
        /// </summary>
        public string GetUserToken()
        {
            // May return null after Logout, or an empty string if no token was ever set.
            return _userToken;
        }

        /// <summary>
        /// 登出
        /// </summary>
        public void Logout()
        {
            // With null stored, later requests omit the Authorization header and TranslateAsync
            // sends an empty Token field.
            _userToken = null;
            _httpClient.DefaultRequestHeaders.Authorization = null;
        }

        /// <summary>
        /// 获取套餐列表
        /// </summary>
        public async Task<List<PackageInfo>> GetPackagesAsync()
        {
            try
            {
                // The package list is fetched with a plain GET carrying neither signature headers
                // nor a token.
                var response = await _httpClient.GetAsync($"{_baseUrl}/api/packages");
                var content = await response.Content.ReadAsStringAsync();
                
                if (response.IsSuccessStatusCode)
                {
                    var result = JsonConvert.DeserializeObject<ApiResponse<List<PackageInfo>>>(content);
                    // A success reply without Data gives an empty list, the same as every failure
                    // path, so an empty result alone does not show whether the request worked.
                    return result?.Data ?? new List<PackageInfo>();
                }
                
                _logger?.Log($"获取套餐列表失败: {content}");
                return new List<PackageInfo>();
            }
            catch (Exception ex)
            {
                _logger?.Log($"获取套餐列表失败: {ex.Message}");
                return new List<PackageInfo>();
            }
        }

        /// <summary>
        /// 创建支付订单(需要登录)
        /// </summary>
        public async Task<CreateOrderResult> CreateOrderAsync(int packageId)
        {
            try
            {
                // Only the package id is sent; amount, name, drawing count, pay URL and expiry
                // come back in OrderData.
                var requestBody = JsonConvert.SerializeObject(new { package_id = packageId });
                var headers = GenerateAuthHeaders(requestBody);

                var request = new HttpRequestMessage(HttpMethod.Post, $"{_baseUrl}/api/pay/create");
                request.Content = new StringContent(requestBody, Encoding.UTF8, "application/json");
                request.Headers.TryAddWithoutValidation("X-Timestamp", headers["X-Timestamp"]);
                request.Headers.TryAddWithoutValidation("X-Nonce", headers["X-Nonce"]);
                request.Headers.TryAddWithoutValidation("X-Signature", headers["X-Signature"]);
                if (!string.IsNullOrEmpty(_userToken))
                {
                    request.Headers.TryAddWithoutValidation("Authorization", $"Bearer {_userToken}");
                }

                var response = await _httpClient.SendAsync(request);
                var content = await response.Content.ReadAsStringAsync();

                if (response.IsSuccessStatusCode)
                {
                    var result = JsonConvert.DeserializeObject<ApiResponse<OrderData>>(content);
                    if (result?.Code == 200 && result.Data != null)
                    {
                        return new CreateOrderResult
                        {
                            Success = true,
                            OrderNo = result.Data.OrderNo,
                            Amount = result.Data.Amount,
                            PackageName = result.Data.PackageName,
                            DrawingsCount = result.Data.DrawingsCount,
                            PayUrl = result.Data.PayUrl,
                            ExpiredAt = result.Data.ExpiredAt
                        };
                    }
                    // A 2xx reply with a failing envelope returns the envelope message; the
                    // non-2xx branch below uses the ErrorResponse detail instead.
                    return new CreateOrderResult { Success = false, Message = result?.Message ?? "创建订单失败" };
                }
                else
                {
                    var error = JsonConvert.DeserializeObject<ErrorResponse>(content);
                    return new CreateOrderResult { Success = false, Message = error?.Detail ?? "创建订单失败" };
                }
            }
            catch (Exception ex)
            {
                _logger?.Log($"创建订单失败: {ex.Message}");
                return new CreateOrderResult { Success = false, Message = $"连接失败: {ex.Message}" };
            }
        }

        /// <summary>
        /// 查询订单支付状态
        /// </summary>
        public async Task<OrderStatusResult> GetOrderStatusAsync(string orderNo)
        {
            try
            {
                var headers = GenerateAuthHeaders("");
                // orderNo is placed in the path as given, without escaping, and the request is
                // signed over an empty body.
                var url = $"{_baseUrl}/api/pay/status/{orderNo}";

                var request = new HttpRequestMessage(HttpMethod.Get, url);
                request.Headers.TryAddWithoutValidation("X-Timestamp", headers["X-Timestamp"]);
                request.Headers.TryAddWithoutValidation("X-Nonce", headers["X-Nonce"]);
                request.Headers.TryAddWithoutValidation("X-Signature", headers["X-Signature"]);
                if (!string.IsNullOrEmpty(_userToken))
                {
                    request.Headers.TryAddWithoutValidation("Authorization", $"Bearer {_userToken}");
                }

                var response = await _httpClient.SendAsync(request);
                var content = await response.Content.ReadAsStringAsync();

                if (response.IsSuccessStatusCode)
                {
                    var result = JsonConvert.DeserializeObject<ApiResponse<OrderStatusData>>(content);
                    if (result?.Code == 200 && result.Data != null)
                    {
                        return new OrderStatusResult
                        {
                            Success = true,
                            OrderNo = result.Data.OrderNo,
                            Status = result.Data.Status,
                            PaidAt = result.Data.PaidAt
                        };
                    }
                }

                // Every non-success reply shares one fixed message; the server's own text is not
                // passed on.
                return new OrderStatusResult { Success = false, Message = "查询订单失败" };
            }
            catch (Exception ex)
            {
                _logger?.Log($"查询订单失败: {ex.Message}");
                // Here the raw exception message is returned without the prefix used by other
                // methods.
                return new OrderStatusResult { Success = false, Message = ex.Message };
            }
        }

        /// <summary>
        /// 创建扫码付款订单(收款码方案)
        /// </summary>
        public async Task<ScanPayCreateResult> CreateScanPayOrderAsync(int packageId, string paymentMethod = "wechat")
        {
            try
            {
                // paymentMethod defaults to "wechat" and is sent unchanged next to the package id.
                var requestData = new
                {
                    package_id = packageId,
                    payment_method = paymentMethod
                };
                var requestBody = JsonConvert.SerializeObject(requestData);
                var headers = GenerateAuthHeaders(requestBody);

                var request = new HttpRequestMessage(HttpMethod.Post, $"{_baseUrl}/api/scan-pay/create");
                request.Content = new StringContent(requestBody, Encoding.UTF8, "application/json");
                request.Headers.TryAddWithoutValidation("X-Timestamp", headers["X-Timestamp"]);
                request.Headers.TryAddWithoutValidation("X-Nonce", headers["X-Nonce"]);
                request.Headers.TryAddWithoutValidation("X-Signature", headers["X-Signature"]);
                if (!string.IsNullOrEmpty(_userToken))
                {
                    request.Headers.TryAddWithoutValidation("Authorization", $"Bearer {_userToken}");
                }

                var response = await _httpClient.SendAsync(request);
                var content = await response.Content.ReadAsStringAsync();

                if (response.IsSuccessStatusCode)
                {
                    var result = JsonConvert.DeserializeObject<ApiResponse<ScanPayData>>(content);
                    if (result?.Code == 200 && result.Data != null)
                    {
                        // The QR code and payment code images arrive as Base64 strings and are
                        // passed through without decoding.
                        return new ScanPayCreateResult
                        {
                            Success = true,
                            OrderNo = result.Data.OrderNo,
                            Amount = result.Data.Amount,
                            PackageName = result.Data.PackageName,
                            DrawingsCount = result.Data.DrawingsCount,
                            PaymentMethod = result.Data.PaymentMethod,
                            QrcodeBase64 = result.Data.QrcodeBase64,
                            PaymentCodeBase64 = result.Data.PaymentCodeBase64,
                            Instructions = result.Data.Instructions,
                            ExpiredAt = result.Data.ExpiredAt
                        };
                    }
                    return new ScanPayCreateResult { Success = false, Message = result?.Message ?? "创建扫码订单失败" };
                }
                else
                {
                    var error = JsonConvert.DeserializeObject<ErrorResponse>(content);
                    return new ScanPayCreateResult { Success = false, Message = error?.Detail ?? "创建扫码订单失败" };
                }
            }
            catch (Exception ex)
            {
                _logger?.Log($"创建扫码订单失败: {ex.Message}");
                return new ScanPayCreateResult { Success = false, Message = $"连接失败: {ex.Message}" };
            }
        }

        /// <summary>
        /// 查询扫码订单状态
        /// </summary>
        public async Task<ScanPayStatusResult> GetScanPayStatusAsync(string orderNo)
        {
            try
            {
                var headers = GenerateAuthHeaders("");
                var url = $"{_baseUrl}/api/scan-pay/status/{orderNo}";

                var request = new HttpRequestMessage(HttpMethod.Get, url);
                request.Headers.TryAddWithoutValidation("X-Timestamp", headers["X-Timestamp"]);
                request.Headers.TryAddWithoutValidation("X-Nonce", headers["X-Nonce"]);
                request.Headers.TryAddWithoutValidation("X-Signature", headers["X-Signature"]);
                if (!string.IsNullOrEmpty(_userToken))
                {
                    request.Headers.TryAddWithoutValidation("Authorization", $"Bearer {_userToken}");
                }

                var response = await _httpClient.SendAsync(request);
                var content = await response.Content.ReadAsStringAsync();

                if (response.IsSuccessStatusCode)
                {
                    var result = JsonConvert.DeserializeObject<ApiResponse<ScanPayStatusData>>(content);
                    if (result?.Code == 200 && result.Data != null)
                    {
                        return new ScanPayStatusResult
                        {
                            Success = true,
                            OrderNo = result.Data.OrderNo,
                            Status = result.Data.Status,
                            PaidAt = result.Data.PaidAt,
                            GrantedDrawings = result.Data.GrantedDrawings
                        };
                    }
                }

                // Non-2xx replies and failed envelopes share this fixed message.
                return new ScanPayStatusResult { Success = false, Message = "查询订单状态失败" };
            }
            catch (Exception ex)
            {
                _logger?.Log($"查询扫码订单状态失败: {ex.Message}");
                return new ScanPayStatusResult { Success = false, Message = ex.Message };
            }
        }

        /// <summary>
        /// 手动确认扫码支付(停车费模式)
        /// </summary>
        public async Task<bool> ConfirmScanPayAsync(string orderNo)
        {
            try
            {
                var headers = GenerateAuthHeaders("");
                // The order number goes in the path and the POST has no content, so the signature
                // covers an empty string, as for the GET calls.
                var url = $"{_baseUrl}/api/scan-pay/manual-confirm/{orderNo}";

                var request = new HttpRequestMessage(HttpMethod.Post, url);
                request.Headers.TryAddWithoutValidation("X-Timestamp", headers["X-Timestamp"]);
                request.Headers.TryAddWithoutValidation("X-Nonce", headers["X-Nonce"]);
                request.Headers.TryAddWithoutValidation("X-Signature", headers["X-Signature"]);
                if (!string.IsNullOrEmpty(_userToken))
                {
                    request.Headers.TryAddWithoutValidation("Authorization", $"Bearer {_userToken}");
                }

                var response = await _httpClient.SendAsync(request);
                // The outcome is the HTTP status alone; nothing in the reply body is read.
                return response.IsSuccessStatusCode;
            }
            catch (Exception ex)
            {
                _logger?.Log($"确认扫码支付失败: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// 设置微信支付API Key（兼容服务器代理模式保留，自主支付模式不使用）
        /// </summary>
        public void SetWxPayApiKey(string apiKey, string baseUrl = null)
        {
            // The key is stored even when empty, in which case the two wxpay methods return their
            // not-configured result without sending anything.
            _wxPayApiKey = apiKey;
            // A null or empty baseUrl keeps the current wxpay root; otherwise trailing slashes are
            // trimmed so that "/orders" joins with a single slash.
            if (!string.IsNullOrEmpty(baseUrl)) _wxPayBaseUrl = baseUrl.TrimEnd('/');
        }

        /// <summary>
        /// 创建本地订单记录（不调用wxpay接口，用于分离微信支付流程）
        /// </summary>
        public async Task<CreateOrderResult> CreateWxPayOrderRecordAsync(int packageId, string orderNo)
        {
            try
            {
                // Unlike CreateOrderAsync, the order number is chosen by the caller and sent with
                // the package id.
                var requestData = new { package_id = packageId, order_no = orderNo };
                var requestBody = JsonConvert.SerializeObject(requestData);
                var headers = GenerateAuthHeaders(requestBody);
                var url = $"{_baseUrl}/api/pay/create-wxpay-order";

                var request = new HttpRequestMessage(HttpMethod.Post, url)
                {
                    Content = new StringContent(requestBody, Encoding.UTF8, "application/json")
                };
                request.Headers.TryAddWithoutValidation("X-Timestamp", headers["X-Timestamp"]);
                request.Headers.TryAddWithoutValidation("X-Nonce", headers["X-Nonce"]);
                request.Headers.TryAddWithoutValidation("X-Signature", headers["X-Signature"]);
                if (!string.IsNullOrEmpty(_userToken))
                {
                    // Remove followed by Add replaces any Authorization value. Add validates the
                    // header format and throws on a malformed value, which the catch below turns
                    // into a failed result.
                    request.Headers.Remove("Authorization");
                    request.Headers.Add("Authorization", $"Bearer {_userToken}");
                }

                var response = await _httpClient.SendAsync(request);
                var content = await response.Content.ReadAsStringAsync();

                if (response.IsSuccessStatusCode)
                {
                    var result = JsonConvert.DeserializeObject<ApiResponse<OrderData>>(content);
                    if (result?.Code == 200 && result.Data != null)
                    {
                        // Only the order number, amount and package name are copied;
                        // DrawingsCount, PayUrl and ExpiredAt keep their defaults.
                        return new CreateOrderResult
                        {
                            Success = true,
                            OrderNo = result.Data.OrderNo,
                            Amount = result.Data.Amount,
                            PackageName = result.Data.PackageName
                        };
                    }
                    return new CreateOrderResult { Success = false, Message = result?.Message ?? "创建订单失败" };
                }

                var error = JsonConvert.DeserializeObject<ErrorResponse>(content);
                // When the error body has no detail, the message falls back to the status code
                // name, e.g. BadRequest for a 400 reply.
                return new CreateOrderResult { Success = false, Message = error?.Detail ?? $"请求失败: {response.StatusCode}" };
            }
            catch (Exception ex)
            {
                _logger?.Log($"创建订单记录失败: {ex.Message}");
                return new CreateOrderResult { Success = false, Message = $"创建订单异常: {ex.Message}" };
            }
        }

        /// <summary>
        /// 通过服务器代理创建微信支付订单
        /// </summary>
        public async Task<WxPayCreateOrderResult> CreateWxPayOrderAsync(string orderNo, string body, int totalFee, string mobile)
        {
            try
            {
                // Both checks run before any network call, so a missing key or phone number
                // returns at once.
                if (string.IsNullOrEmpty(_wxPayApiKey))
                {
                    return new WxPayCreateOrderResult
                    {
                        Success = false,
                        Message = "微信支付API Key未配置"
                    };
                }

                if (string.IsNullOrEmpty(mobile))
                {
                    return new WxPayCreateOrderResult
                    {
                        Success = false,
                        Message = "用户手机号不能为空"
                    };
                }

                // TradeType is always "NATIVE" here; only the order number, body, fee and mobile
                // vary between calls.
                var requestBody = new WxPayCreateOrderRequest
                {
                    OutTradeNo = orderNo,
                    Body = body,
                    TotalFee = totalFee,
                    TradeType = "NATIVE",
                    Mobile = mobile
                };

                var content = new StringContent(
                    JsonConvert.SerializeObject(requestBody),
                    Encoding.UTF8,
                    "application/json"
                );

                var url = $"{_wxPayBaseUrl}/orders";
                var request = new HttpRequestMessage(HttpMethod.Post, url)
                {
                    Content = content
                };
                // This request authenticates with the wxpay key instead of the user token and
                // carries no X-Timestamp, X-Nonce or X-Signature headers.
                request.Headers.TryAddWithoutValidation("Authorization", $"Bearer {_wxPayApiKey}");

                var response = await _httpClient.SendAsync(request);
                var responseText = await response.Content.ReadAsStringAsync();
                // The body is parsed whatever the status code, so an error reply that parses is
                // judged by its own Success flag.
                var result = JsonConvert.DeserializeObject<WxPayCreateOrderResponse>(responseText);

                if (result?.Success == true && result.Data != null)
                {
                    // Amount echoes the totalFee argument rather than a value from the response.
                    return new WxPayCreateOrderResult
                    {
                        Success = true,
                        OrderNo = result.Data.OutTradeNo,
                        Amount = totalFee,
                        CodeUrl = result.Data.CodeUrl,
                        Message = "创建订单成功"
                    };
                }
                else
                {
                    // Message prefers the endpoint's Error text and falls back to the HTTP status
                    // when the body gave none or did not parse.
                    return new WxPayCreateOrderResult
                    {
                        Success = false,
                        Message = result?.Error ?? $"请求失败: {response.StatusCode}"
                    };
                }
            }
            catch (Exception ex)
            {
                _logger?.Log($"创建微信支付订单失败: {ex.Message}");
                return new WxPayCreateOrderResult
                {
                    Success = false,
                    Message = $"创建订单异常: {ex.Message}"
                };
            }
        }

        /// <summary>
        /// 通过服务器代理查询微信支付订单状态
        /// </summary>
        public async Task<WxPayStatusResult> QueryWxPayOrderStatusAsync(string orderNo)
        {
            try
            {
                // Without a configured key the query is not sent at all.
                if (string.IsNullOrEmpty(_wxPayApiKey))
                {
                    return new WxPayStatusResult
                    {
                        Success = false,
                        Message = "微信支付API Key未配置"
                    };
                }

                // orderNo is appended to the wxpay root unescaped, and this GET uses the wxpay key
                // rather than a signature.
                var url = $"{_wxPayBaseUrl}/orders/{orderNo}";
                var request = new HttpRequestMessage(HttpMethod.Get, url);
                request.Headers.TryAddWithoutValidation("Authorization", $"Bearer {_wxPayApiKey}");

                var response = await _httpClient.SendAsync(request);
                var responseText = await response.Content.ReadAsStringAsync();
                var result = JsonConvert.DeserializeObject<WxPayOrderStatusResponse>(responseText);

                // Any parsed body is returned, even under a non-2xx status. Success comes from the
                // body, and Message is Error when it is set, otherwise TradeStateDesc.
                if (result != null)
                {
                    return new WxPayStatusResult
                    {
                        Success = result.Success,
                        TradeState = result.TradeState,
                        TradeStateDesc = result.TradeStateDesc,
                        OrderNo = result.OutTradeNo,
                        Message = result.Error ?? result.TradeStateDesc
                    };
                }
                else
                {
                    return new WxPayStatusResult
                    {
                        Success = false,
                        Message = "查询订单状态失败"
                    };
                }
            }
            catch (Exception ex)
            {
                _logger?.Log($"查询微信支付订单状态失败: {ex.Message}");
                return new WxPayStatusResult
                {
                    Success = false,
                    Message = $"查询异常: {ex.Message}"
                };
            }
        }

        /// <summary>
        /// 确认支付并更新用户额度
        /// </summary>
        public async Task<ConfirmPaymentResult> ConfirmPaymentAsync(string orderNo, string payChannel = "wechat")
        {
            try
            {
                // payChannel defaults to "wechat" and is sent with the order number; the signature
                // covers this exact JSON string.
                var requestBody = JsonConvert.SerializeObject(new
                {
                    order_no = orderNo,
                    pay_channel = payChannel
                });

                var headers = GenerateAuthHeaders(requestBody);
                var url = $"{_baseUrl}/api/pay/confirm";

                var request = new HttpRequestMessage(HttpMethod.Post, url)
                {
                    Content = new StringContent(requestBody, Encoding.UTF8, "application/json")
                };
                request.Headers.TryAddWithoutValidation("X-Timestamp", headers["X-Timestamp"]);
                request.Headers.TryAddWithoutValidation("X-Nonce", headers["X-Nonce"]);
                request.Headers.TryAddWithoutValidation("X-Signature", headers["X-Signature"]);
                
                _logger?.Log($"[ConfirmPaymentAsync] Token是否存在: {!string.IsNullOrEmpty(_userToken)}");
                // Without a token the request is still sent, only unauthenticated, and a warning
                // is logged.
                if (!string.IsNullOrEmpty(_userToken))
                {
                    request.Headers.Remove("Authorization");
                    request.Headers.Add("Authorization", $"Bearer {_userToken}");
                    _logger?.Log($"[ConfirmPaymentAsync] Authorization header已设置");
                }
                else
                {
                    _logger?.Log($"[ConfirmPaymentAsync] 警告: Token为空，请求将未认证");
                }

                var response = await _httpClient.SendAsync(request);
                var content = await response.Content.ReadAsStringAsync();

                if (response.IsSuccessStatusCode)
                {
                    var result = JsonConvert.DeserializeObject<ApiResponse<ConfirmPaymentData>>(content);
                    if (result?.Code == 200 && result.Data != null)
                    {
                        // Message is the server's own envelope message, passed through unchanged
                        // on success.
                        return new ConfirmPaymentResult
                        {
                            Success = true,
                            RemainingDrawings = result.Data.RemainingDrawings,
                            AddedDrawings = result.Data.AddedDrawings,
                            OrderNo = result.Data.OrderNo,
                            PaidAt = result.Data.PaidAt,
                            Message = result.Message
                        };
                    }
                    return new ConfirmPaymentResult { Success = false, Message = result?.Message ?? "确认支付失败" };
                }
                else
                {
                    var error = JsonConvert.DeserializeObject<ErrorResponse>(content);
                    // A missing error detail falls back to the status code name in the message.
                    return new ConfirmPaymentResult { Success = false, Message = error?.Detail ?? $"请求失败: {response.StatusCode}" };
                }
            }
            catch (Exception ex)
            {
                _logger?.Log($"确认支付失败: {ex.Message}");
                return new ConfirmPaymentResult { Success = false, Message = $"确认支付异常: {ex.Message}" };
            }
        }

        /// <summary>
        /// 获取支付记录
        /// </summary>
        public async Task<PaymentRecordsResult> GetPaymentRecordsAsync(int limit = 50)
        {
            try
            {
                var headers = GenerateAuthHeaders("");
                // limit defaults to 50 and is sent as given in the query string.
                var url = $"{_baseUrl}/api/pay/records?limit={limit}";

                var request = new HttpRequestMessage(HttpMethod.Get, url);
                request.Headers.TryAddWithoutValidation("X-Timestamp", headers["X-Timestamp"]);
                request.Headers.TryAddWithoutValidation("X-Nonce", headers["X-Nonce"]);
                request.Headers.TryAddWithoutValidation("X-Signature", headers["X-Signature"]);
                if (!string.IsNullOrEmpty(_userToken))
                {
                    request.Headers.Remove("Authorization");
                    request.Headers.Add("Authorization", $"Bearer {_userToken}");
                }

                var response = await _httpClient.SendAsync(request);
                var content = await response.Content.ReadAsStringAsync();

                if (response.IsSuccessStatusCode)
                {
                    var result = JsonConvert.DeserializeObject<ApiResponse<PaymentRecordsData>>(content);
                    if (result?.Code == 200 && result.Data != null)
                    {
                        // Records is copied as received and can be null if the server omits it,
                        // unlike Items in GetUsageDetailAsync.
                        return new PaymentRecordsResult
                        {
                            Success = true,
                            Total = result.Data.Total,
                            Records = result.Data.Records,
                            Message = result.Message
                        };
                    }
                    return new PaymentRecordsResult { Success = false, Message = result?.Message ?? "获取支付记录失败" };
                }
                else
                {
                    var error = JsonConvert.DeserializeObject<ErrorResponse>(content);
                    // As in the other payment calls, a non-2xx reply without detail reports the
                    // status code name.
                    return new PaymentRecordsResult { Success = false, Message = error?.Detail ?? $"请求失败: {response.StatusCode}" };
                }
            }
            catch (Exception ex)
            {
                _logger?.Log($"获取支付记录失败: {ex.Message}");
                return new PaymentRecordsResult { Success = false, Message = $"获取支付记录异常: {ex.Message}" };
            }
        }
    }
}
