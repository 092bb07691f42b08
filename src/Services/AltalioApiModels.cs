/*
 * Holds the data shapes exchanged with a remote translation, quota and payment HTTP API. Types
 * marked with JsonProperty are wire types, and each attribute string fixes the snake_case or
 * camelCase key that Newtonsoft.Json reads or writes. The plain classes with Success and Message
 * carry no attributes, so they are not bound to any wire key. ApiResponse<T> is a generic code,
 * message and data envelope around payloads such as TranslationResult and QuotaResponseData. The
 * wx-prefixed order types use their own success, data and error envelope instead. The three
 * exception types carry a message, plus a retry delay for rate limiting.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace EvbeVio.Services
{
    /// <summary>
    /// 检查额度结果
    /// </summary>
    public class QuotaCheckResult
    {
        /// <summary>
        /// Nothing in this class derives HasQuota from the counts below, so whoever fills it must
        /// keep the flag and the counts consistent.
        /// </summary>
        public bool HasQuota { get; set; }
        public int RemainingFreeDrawings { get; set; }
        public int RemainingUserDrawings { get; set; }
        /// <summary>
        /// RemainingDrawings is a separate settable value and is not computed from the free and
        /// user counts; for example, 3 free and 5 user does not force 8 here.
        /// </summary>
        public int RemainingDrawings { get; set; }
        public bool IsLoggedIn { get; set; }
        public bool IsPermanent { get; set; }
        /// <summary>
        /// The empty-string initializer means an object built without setting Message reads as ""
        /// rather than null, unless null is assigned explicitly.
        /// </summary>
        public string Message { get; set; } = string.Empty;
    }

    /// <summary>
    /// 登录结果
    /// </summary>
    public class LoginResult
    {
        /// <summary>
        /// Token starts empty, so a LoginResult with Success false still exposes a non-null Token.
        /// </summary>
        public bool Success { get; set; }
        public string Token { get; set; } = string.Empty;
        public int RemainingDrawings { get; set; }
        public bool IsPermanent { get; set; }
        public string Message { get; set; } = string.Empty;
    }

    /// <summary>
    /// 翻译请求（对应API文档的TranslateRequest）
    /// </summary>
    public class TranslateRequest
    {
        /// <summary>
        /// The JsonProperty strings in this request are the contract keys. Renaming a C# property
        /// is harmless, but editing an attribute string changes the JSON the server receives.
        /// </summary>
        [JsonProperty("token")]
        public string Token { get; set; } = string.Empty;

        [JsonProperty("machine_fingerprint")]
        public string MachineFingerprint { get; set; } = string.Empty;

        [JsonProperty("drawing_name")]
        public string DrawingName { get; set; } = string.Empty;

        /// <summary>
        /// The initializer makes an unfilled request serialize as "texts": [] instead of null.
        /// </summary>
        [JsonProperty("texts")]
        public List<string> Texts { get; set; } = new List<string>();

        [JsonProperty("target_language")]
        public string TargetLanguage { get; set; } = string.Empty;

        /// <summary>
        /// TotalTexts is nullable, and no NullValueHandling is set here. Under Newtonsoft's default
        /// settings an unset value is therefore written as "total_texts": null, not omitted.
        /// </summary>
        [JsonProperty("total_texts")]
        public int? TotalTexts { get; set; }
    }

    /// <summary>
    /// 翻译响应
    /// </summary>
    public class TranslateResponse
    {
        /// <summary>
        /// When the response has no "translations" key, the initializer leaves an empty list. An
        /// explicit JSON null would replace that list with null.
        /// </summary>
        [JsonProperty("translations")]
        public List<string> Translations { get; set; } = new List<string>();

        /// <summary>
        /// A missing "remaining_drawings" key leaves the int default of 0, which looks the same as
        /// a real zero balance.
        /// </summary>
        [JsonProperty("remaining_drawings")]
        public int RemainingDrawings { get; set; }
    }

    /// <summary>
    /// 登录响应
    /// </summary>
    public class LoginResponse
    {
        /// <summary>
        /// Unlike LoginResult, this wire shape has no success flag or message; those appear only on
        /// the plain result type.
        /// </summary>
        [JsonProperty("token")]
        public string Token { get; set; } = string.Empty;

        [JsonProperty("remaining_drawings")]
        public int RemainingDrawings { get; set; }

        [JsonProperty("is_permanent")]
        public bool IsPermanent { get; set; }
    }

    /// <summary>
    /// 错误响应
    /// </summary>
    public class ErrorResponse
    {
        /// <summary>
        /// Holds the single "detail" text of an error body; an absent key leaves it as "".
        /// </summary>
        [JsonProperty("detail")]
        public string Detail { get; set; } = string.Empty;
    }

    /// <summary>
    /// 消耗额度响应
    /// </summary>
    public class ConsumeQuotaResponse
    {
        /// <summary>
        /// Carries only the two fields read from the consume response; ConsumeQuotaResult adds
        /// Success and Message beside them.
        /// </summary>
        [JsonProperty("remaining_drawings")]
        public int RemainingDrawings { get; set; }

        [JsonProperty("is_logged_in")]
        public bool IsLoggedIn { get; set; }
    }

    /// <summary>
    /// 消耗额度结果
    /// </summary>
    public class ConsumeQuotaResult
    {
        /// <summary>
        /// Plain result object with no JSON attributes; Success and Message sit alongside the two
        /// values copied from the wire shape.
        /// </summary>
        public bool Success { get; set; }
        public int RemainingDrawings { get; set; }
        public bool IsLoggedIn { get; set; }
        public string Message { get; set; } = string.Empty;
    }

    /// <summary>
    /// 统一API响应格式（V3）
    /// </summary>
    public class ApiResponse<T>
    {
        /// <summary>
        /// Code and Message form the envelope status for every ApiResponse&lt;T&gt;. The payload
        /// type is chosen by the caller through T.
        /// </summary>
        [JsonProperty("code")]
        public int Code { get; set; }

        [JsonProperty("message")]
        public string Message { get; set; } = string.Empty;

        /// <summary>
        /// Data has no initializer, so when "data" is absent it is default(T). That is null for
        /// class payloads and zero or false for value-type payloads, so check it before use.
        /// </summary>
        [JsonProperty("data")]
        public T Data { get; set; }
    }

    /// <summary>
    /// 翻译数据
    /// </summary>
    public class TranslationResult
    {
        /// <summary>
        /// Same translations and remaining_drawings keys as TranslateResponse, plus
        /// used_from_quota; it is the shape meant to sit inside the ApiResponse envelope.
        /// </summary>
        [JsonProperty("translations")]
        public List<string> Translations { get; set; } = new List<string>();

        [JsonProperty("remaining_drawings")]
        public int RemainingDrawings { get; set; }

        [JsonProperty("used_from_quota")]
        public bool UsedFromQuota { get; set; }
    }

    /// <summary>
    /// 额度查询响应数据（V3）
    /// </summary>
    public class QuotaResponseData
    {
        /// <summary>
        /// Each field is read independently from the quota payload. For example, TotalUsed is not
        /// computed from FreeUsed or RemainingDrawings anywhere here.
        /// </summary>
        [JsonProperty("remaining_drawings")]
        public int RemainingDrawings { get; set; }

        [JsonProperty("is_logged_in")]
        public bool IsLoggedIn { get; set; }

        [JsonProperty("total_used")]
        public int TotalUsed { get; set; }

        [JsonProperty("free_used")]
        public int FreeUsed { get; set; }

        [JsonProperty("is_permanent")]
        public bool IsPermanent { get; set; }
    }

    /// <summary>
    /// 额度不足异常
    /// </summary>
    public class NoQuotaException : Exception
    {
        /// <summary>
        /// Carries only the message text; no quota numbers travel with this exception.
        /// </summary>
        public NoQuotaException(string message) : base(message) { }
    }

    /// <summary>
    /// 未授权异常
    /// </summary>
    public class UnauthorizedException : Exception
    {
        /// <summary>
        /// Like NoQuotaException, this exception holds just the message passed to the base
        /// Exception.
        /// </summary>
        public UnauthorizedException(string message) : base(message) { }
    }

    /// <summary>
    /// 请求过于频繁异常
    /// </summary>
    public class RateLimitException : Exception
    {
        /// <summary>
        /// 建议重试的等待时间（秒）
        /// </summary>
        public int RetryAfterSeconds { get; }

        /// <summary>
        /// If the caller omits the delay, it becomes 5 seconds. No range check is made, so 0 or a
        /// negative number is stored as given.
        /// </summary>
        public RateLimitException(string message, int retryAfterSeconds = 5) : base(message)
        {
            // RetryAfterSeconds has only a getter, so this constructor is the only place the value
            // is set.
            RetryAfterSeconds = retryAfterSeconds;
        }
    }

    /// <summary>
    /// 使用记录明细数据
    /// </summary>
    public class UsageDetailItem
    {
        /// <summary>
        /// Id maps to the server's "id"; duplicates across pages are not detected by this type.
        /// </summary>
        [JsonProperty("id")]
        public int Id { get; set; }

        [JsonProperty("drawing_name")]
        public string DrawingName { get; set; } = string.Empty;

        [JsonProperty("text_count")]
        public int TextCount { get; set; }

        [JsonProperty("target_language")]
        public string TargetLanguage { get; set; } = string.Empty;

        /// <summary>
        /// CreatedAt is kept as the raw string from the server and is never parsed into a DateTime,
        /// so its format is whatever the server sends.
        /// </summary>
        [JsonProperty("created_at")]
        public string CreatedAt { get; set; } = string.Empty;

        [JsonProperty("translate_count")]
        public int TranslateCount { get; set; }
    }

    /// <summary>
    /// 使用记录明细响应数据
    /// </summary>
    public class UsageDetailResponse
    {
        /// <summary>
        /// Total, Page, PageSize and TotalPages are taken as reported. TotalPages is not recomputed
        /// from Total and PageSize, so the values are trusted to agree.
        /// </summary>
        [JsonProperty("total")]
        public int Total { get; set; }

        [JsonProperty("total_translations")]
        public int TotalTranslations { get; set; }

        [JsonProperty("page")]
        public int Page { get; set; }

        [JsonProperty("page_size")]
        public int PageSize { get; set; }

        [JsonProperty("total_pages")]
        public int TotalPages { get; set; }

        /// <summary>
        /// An absent "items" key leaves an empty list, so a page with no records can be iterated
        /// without a null check.
        /// </summary>
        [JsonProperty("items")]
        public List<UsageDetailItem> Items { get; set; } = new List<UsageDetailItem>();
    }

    /// <summary>
    /// 使用记录明细结果
    /// </summary>
    public class UsageDetailResult
    {
        /// <summary>
        /// Mirrors the UsageDetailResponse fields with Success and Message added; every field is
        /// set separately and none is derived from another.
        /// </summary>
        public bool Success { get; set; }
        public int Total { get; set; }
        public int TotalTranslations { get; set; }
        public int Page { get; set; }
        public int PageSize { get; set; }
        public int TotalPages { get; set; }
        public List<UsageDetailItem> Items { get; set; } = new List<UsageDetailItem>();
        public string Message { get; set; } = string.Empty;
    }

    /// <summary>
    /// 套餐信息（购买套餐API返回）
    /// </summary>
    public class PackageInfo
    {
        /// <summary>
        /// Package fields map one-to-one to the package list keys.
        /// </summary>
        [JsonProperty("id")]
        public int Id { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; } = string.Empty;

        [JsonProperty("drawings_count")]
        public int DrawingsCount { get; set; }

        /// <summary>
        /// Price is an integer in hundredths of a yuan. FormattedPrice divides by 100.0 in floating
        /// point, so 1990 becomes 19.9 and formats as "19.90". F2 uses the current culture, so the
        /// decimal separator can differ by locale.
        /// </summary>
        [JsonProperty("price")]
        public int Price { get; set; }

        [JsonProperty("description")]
        public string Description { get; set; } = string.Empty;

        [JsonProperty("sort_order")]
        public int SortOrder { get; set; }

        /// <summary>
        /// IsActive is an int, not a bool, so code reading it should compare against a number
        /// rather than treat it as a flag type.
        /// </summary>
        [JsonProperty("is_active")]
        public int IsActive { get; set; }

        /// <summary>
        /// 格式化的价格显示（元）
        /// </summary>
        public string FormattedPrice => (Price / 100.0).ToString("F2");
    }

    /// <summary>
    /// 订单数据
    /// </summary>
    public class OrderData
    {
        /// <summary>
        /// OrderNo is the key later used to match status and confirmation data, which also carry
        /// "order_no".
        /// </summary>
        [JsonProperty("order_no")]
        public string OrderNo { get; set; } = string.Empty;

        /// <summary>
        /// Amount uses the same hundredths unit as PackageInfo.Price. FormattedAmount turns 500
        /// into "5.00".
        /// </summary>
        [JsonProperty("amount")]
        public int Amount { get; set; }

        /// <summary>
        /// PayUrl and ExpiredAt are raw strings from the server; nothing here parses or checks
        /// them.
        /// </summary>
        [JsonProperty("pay_url")]
        public string PayUrl { get; set; } = string.Empty;

        [JsonProperty("expired_at")]
        public string ExpiredAt { get; set; } = string.Empty;

        [JsonProperty("drawings_count")]
        public int DrawingsCount { get; set; }

        [JsonProperty("package_name")]
        public string PackageName { get; set; } = string.Empty;

        /// <summary>
        /// 格式化的金额显示（元）
        /// </summary>
        public string FormattedAmount => (Amount / 100.0).ToString("F2");
    }

    /// <summary>
    /// 创建订单结果
    /// </summary>
    public class CreateOrderResult
    {
        /// <summary>
        /// Plain counterpart of OrderData with Success and Message. It repeats the same
        /// FormattedAmount conversion, so a change to the unit must be made in both classes.
        /// </summary>
        public bool Success { get; set; }
        public string OrderNo { get; set; } = string.Empty;
        /// <summary>
        /// Same integer hundredths unit as OrderData.Amount, shown through FormattedAmount below.
        /// </summary>
        public int Amount { get; set; }
        public string PayUrl { get; set; } = string.Empty;
        public string ExpiredAt { get; set; } = string.Empty;
        public int DrawingsCount { get; set; }
        public string PackageName { get; set; } = string.Empty;
        public string Message { get; set; } = string.Empty;

        /// <summary>
        /// 格式化的金额显示（元）
        /// </summary>
        public string FormattedAmount => (Amount / 100.0).ToString("F2");
    }

    /// <summary>
    /// 订单状态数据
    /// </summary>
    public class OrderStatusData
    {
        /// <summary>
        /// Status is a free-form string; this class does not restrict it to a fixed set of values.
        /// </summary>
        [JsonProperty("order_no")]
        public string OrderNo { get; set; } = string.Empty;

        [JsonProperty("status")]
        public string Status { get; set; } = string.Empty;

        [JsonProperty("paid_at")]
        public string PaidAt { get; set; } = string.Empty;
    }

    /// <summary>
    /// 订单状态查询结果
    /// </summary>
    public class OrderStatusResult
    {
        /// <summary>
        /// Copies the three order status fields and adds Success and Message.
        /// </summary>
        public bool Success { get; set; }
        public string OrderNo { get; set; } = string.Empty;
        public string Status { get; set; } = string.Empty;
        public string PaidAt { get; set; } = string.Empty;
        public string Message { get; set; } = string.Empty;
    }

    /// <summary>
    /// 扫码支付创建结果
    /// </summary>
    public class ScanPayCreateResult
    {
        /// <summary>
        /// Success and Message report the outcome, while the other fields echo ScanPayData.
        /// </summary>
        public bool Success { get; set; }
        public string OrderNo { get; set; } = string.Empty;
        /// <summary>
        /// Amount here is a decimal, unlike the int Amount on the order types, and this class has
        /// no formatting helper that divides it by 100.
        /// </summary>
        public decimal Amount { get; set; }
        public int DrawingsCount { get; set; }
        public string PackageName { get; set; } = string.Empty;
        /// <summary>
        /// 支付方式：微信支付/支付宝支付/混合支付
        /// </summary>
        public string PaymentMethod { get; set; } = string.Empty;
        /// <summary>
        /// 纯反扫（微信/支付宝）返回，前端生成二维码
        /// </summary>
        public string QrcodeBase64 { get; set; } = string.Empty;
        /// <summary>
        /// 聚合收款码（云闪付/混合支付）返回，用户自己扫商家收款码
        /// </summary>
        public string PaymentCodeBase64 { get; set; } = string.Empty;
        /// <summary>
        /// 支付说明
        /// </summary>
        public string Instructions { get; set; } = string.Empty;
        /// <summary>
        /// ExpiredAt stays an unparsed string, as in ScanPayData.
        /// </summary>
        public string ExpiredAt { get; set; } = string.Empty;
        public string Message { get; set; } = string.Empty;
    }

    /// <summary>
    /// 扫码支付状态查询结果
    /// </summary>
    public class ScanPayStatusResult
    {
        /// <summary>
        /// Success only reports whether the status query worked. Whether the order is paid is
        /// carried by Status.
        /// </summary>
        public bool Success { get; set; }
        public string OrderNo { get; set; } = string.Empty;
        /// <summary>agent订单状态：pending/paid/expired（注意：pending也可能是"等待扫码"或"外部处理中"）</summary>
        public string Status { get; set; } = string.Empty;
        /// <summary>
        /// GrantedDrawings is an int, so an absent value reads as 0.
        /// </summary>
        public int GrantedDrawings { get; set; }
        public string PaidAt { get; set; } = string.Empty;
        public string Message { get; set; } = string.Empty;
    }

    /// <summary>
    /// 扫码支付创建数据（统一API data字段）
    /// </summary>
    public class ScanPayData
    {
        /// <summary>
        /// Field keys match the scan-pay "data" payload inside the unified envelope.
        /// </summary>
        [JsonProperty("order_no")]
        public string OrderNo { get; set; } = string.Empty;

        /// <summary>
        /// Deserialized as decimal, so a fractional JSON number keeps its exact value instead of
        /// being cut to an int.
        /// </summary>
        [JsonProperty("amount")]
        public decimal Amount { get; set; }

        [JsonProperty("drawings_count")]
        public int DrawingsCount { get; set; }

        [JsonProperty("package_name")]
        public string PackageName { get; set; } = string.Empty;

        [JsonProperty("payment_method")]
        public string PaymentMethod { get; set; } = string.Empty;

        /// <summary>纯微信/支付宝反扫返回的二维码Base64</summary>
        [JsonProperty("qrcode_base64")]
        public string QrcodeBase64 { get; set; } = string.Empty;

        /// <summary>聚合收款码Base64（静态图片）</summary>
        [JsonProperty("payment_code_base64")]
        public string PaymentCodeBase64 { get; set; } = string.Empty;

        /// <summary>
        /// Instructions is display text passed through unchanged.
        /// </summary>
        [JsonProperty("instructions")]
        public string Instructions { get; set; } = string.Empty;

        /// <summary>
        /// Expiry is kept as a raw string; no time comparison happens here.
        /// </summary>
        [JsonProperty("expired_at")]
        public string ExpiredAt { get; set; } = string.Empty;
    }

    /// <summary>
    /// 扫码支付查询状态数据（统一API data字段）
    /// </summary>
    public class ScanPayStatusData
    {
        /// <summary>
        /// Wire shape for the scan-pay status payload; ScanPayStatusResult copies these fields and
        /// adds Success and Message.
        /// </summary>
        [JsonProperty("order_no")]
        public string OrderNo { get; set; } = string.Empty;

        /// <summary>agent订单状态：pending/paid/expired（pending可能是"等待扫码"或"外部处理中"）</summary>
        [JsonProperty("status")]
        public string Status { get; set; } = string.Empty;

        /// <summary>
        /// A missing "granted_drawings" key yields 0, which is the same value as an order that
        /// granted nothing.
        /// </summary>
        [JsonProperty("granted_drawings")]
        public int GrantedDrawings { get; set; }

        /// <summary>
        /// PaidAt stays an empty string when the key is absent, for example while the order is
        /// still pending.
        /// </summary>
        [JsonProperty("paid_at")]
        public string PaidAt { get; set; } = string.Empty;
    }

    /// <summary>
    /// 微信支付配置
    /// </summary>
    public class WxPayConfig
    {
        /// <summary>微信支付API基础URL</summary>
        public string BaseUrl { get; set; } = "http://www.vendor.example/api/v3/wxpay";
        /// <summary>API密钥</summary>
        public string ApiKey { get; set; } = string.Empty;
    }

    /// <summary>
    /// 微信Native下单请求
    /// </summary>
    public class WxPayCreateOrderRequest
    {
        /// <summary>
        /// TotalFee is an integer amount sent as "total_fee"; this class does no unit conversion.
        /// </summary>
        [JsonProperty("total_fee")]
        public int TotalFee { get; set; }

        [JsonProperty("out_trade_no")]
        public string OutTradeNo { get; set; } = string.Empty;

        [JsonProperty("body")]
        public string Body { get; set; } = string.Empty;

        /// <summary>
        /// Defaults to "NATIVE", so a request serialized without touching this property still sends
        /// that trade type.
        /// </summary>
        [JsonProperty("trade_type")]
        public string TradeType { get; set; } = "NATIVE";

        /// <summary>
        /// Mobile and LimitPay default to "", and an empty string is still serialized as a key with
        /// an empty value, not omitted.
        /// </summary>
        [JsonProperty("mobile")]
        public string Mobile { get; set; } = string.Empty;

        [JsonProperty("limit_pay")]
        public string LimitPay { get; set; } = string.Empty;
    }

    /// <summary>
    /// 微信支付数据（create_order返回的data字段）
    /// </summary>
    public class WxPayOrderData
    {
        /// <summary>
        /// OrderId is an int from the server; OutTradeNo is the string order key that ties it to
        /// the request.
        /// </summary>
        [JsonProperty("order_id")]
        public int OrderId { get; set; }

        [JsonProperty("out_trade_no")]
        public string OutTradeNo { get; set; } = string.Empty;

        /// <summary>
        /// Only one of CodeUrl, MwebUrl, JsapiParams or AppParams is expected to be relevant for a
        /// given trade type. The two parameter objects have no initializer and stay null when
        /// absent.
        /// </summary>
        [JsonProperty("trade_type")]
        public string TradeType { get; set; } = string.Empty;

        /// <summary>Native二维码URL，用户扫码支付</summary>
        [JsonProperty("code_url")]
        public string CodeUrl { get; set; } = string.Empty;

        /// <summary>H5支付跳转URL</summary>
        [JsonProperty("mweb_url")]
        public string MwebUrl { get; set; } = string.Empty;

        /// <summary>JSAPI调起微信支付签名参数（公众号用途）</summary>
        [JsonProperty("jsapi_params")]
        public WxPayJsapiParams JsapiParams { get; set; }

        /// <summary>APP调起微信支付签名参数（App内用途）</summary>
        [JsonProperty("app_params")]
        public WxPayAppParams AppParams { get; set; }
    }

    /// <summary>
    /// JSAPI支付参数
    /// </summary>
    public class WxPayJsapiParams
    {
        [JsonProperty("appId")]
        public string AppId { get; set; } = string.Empty;

        [JsonProperty("timeStamp")]
        public string TimeStamp { get; set; } = string.Empty;

        [JsonProperty("nonceStr")]
        public string NonceStr { get; set; } = string.Empty;

        [JsonProperty("package")]
        public string Package { get; set; } = string.Empty;

        [JsonProperty("signType")]
        public string SignType { get; set; } = string.Empty;

        [JsonProperty("paySign")]
        public string PaySign { get; set; } = string.Empty;
    }

    /// <summary>
    /// APP支付参数
    /// </summary>
    public class WxPayAppParams
    {
        [JsonProperty("appid")]
        public string AppId { get; set; } = string.Empty;

        [JsonProperty("partnerid")]
        public string PartnerId { get; set; } = string.Empty;

        [JsonProperty("prepayid")]
        public string PrepayId { get; set; } = string.Empty;

        [JsonProperty("package")]
        public string Package { get; set; } = string.Empty;

        [JsonProperty("noncestr")]
        public string NonceStr { get; set; } = string.Empty;

        [JsonProperty("timestamp")]
        public string Timestamp { get; set; } = string.Empty;

        [JsonProperty("sign")]
        public string Sign { get; set; } = string.Empty;
    }

    /// <summary>
    /// 微信订单状态查询结果（query_order返回的data字段）
    /// </summary>
    public class WxPayOrderStatusResponse
    {
        /// <summary>
        /// This status shape carries its own success and error fields instead of using the
        /// ApiResponse&lt;T&gt; code and message envelope.
        /// </summary>
        [JsonProperty("success")]
        public bool Success { get; set; }

        /// <summary>
        /// TotalFee uses the same integer unit as WxPayCreateOrderRequest.TotalFee.
        /// </summary>
        [JsonProperty("total_fee")]
        public int TotalFee { get; set; }

        [JsonProperty("trade_state")]
        public string TradeState { get; set; } = string.Empty;

        [JsonProperty("trade_state_desc")]
        public string TradeStateDesc { get; set; } = string.Empty;

        [JsonProperty("out_trade_no")]
        public string OutTradeNo { get; set; } = string.Empty;

        [JsonProperty("transaction_id")]
        public string TransactionId { get; set; } = string.Empty;

        [JsonProperty("time_end")]
        public string TimeEnd { get; set; } = string.Empty;

        /// <summary>
        /// Error defaults to "", so checking for an empty string separates "no error text" from a
        /// reported error.
        /// </summary>
        [JsonProperty("error")]
        public string Error { get; set; } = string.Empty;
    }

    /// <summary>
    /// 微信下单API响应
    /// </summary>
    public class WxPayCreateOrderResponse
    {
        /// <summary>
        /// This create-order envelope uses success, data and error. Data has no initializer, so it
        /// is null whenever "data" is missing, for example on failure, and must be checked before
        /// reading CodeUrl.
        /// </summary>
        [JsonProperty("success")]
        public bool Success { get; set; }

        [JsonProperty("data")]
        public WxPayOrderData Data { get; set; }

        [JsonProperty("error")]
        public string Error { get; set; } = string.Empty;
    }

    /// <summary>
    /// 微信下单结果
    /// </summary>
    public class WxPayCreateOrderResult
    {
        /// <summary>
        /// Plain result copied from the create-order response; Amount and CodeUrl are meaningful
        /// only when Success is true.
        /// </summary>
        public bool Success { get; set; }
        public string OrderNo { get; set; } = string.Empty;
        /// <summary>
        /// Integer amount, in the same unit as the request's TotalFee; unlike CreateOrderResult,
        /// this class has no formatted string.
        /// </summary>
        public int Amount { get; set; }
        public string CodeUrl { get; set; } = string.Empty;
        public string Message { get; set; } = string.Empty;
    }

    /// <summary>
    /// 微信订单状态查询结果
    /// </summary>
    public class WxPayStatusResult
    {
        /// <summary>
        /// Success reports whether the query worked, not whether the order is paid; the paid state
        /// is in TradeState.
        /// </summary>
        public bool Success { get; set; }
        /// <summary>微信原始trade_state：SUCCESS/NOTPAY/USERPAYING/CLOSED/PAYERROR</summary>
        public string TradeState { get; set; } = string.Empty;
        /// <summary>
        /// Free-text description passed through from the server alongside TradeState.
        /// </summary>
        public string TradeStateDesc { get; set; } = string.Empty;
        public string OrderNo { get; set; } = string.Empty;
        public string Message { get; set; } = string.Empty;
    }

    /// <summary>
    /// 确认支付结果
    /// </summary>
    public class ConfirmPaymentResult
    {
        /// <summary>
        /// RemainingDrawings and AddedDrawings are copied values; nothing here checks that the new
        /// balance includes the added amount.
        /// </summary>
        public bool Success { get; set; }
        public string OrderNo { get; set; } = string.Empty;
        public int RemainingDrawings { get; set; }
        public int AddedDrawings { get; set; }
        public string PaidAt { get; set; } = string.Empty;
        public string Message { get; set; } = string.Empty;
    }

    /// <summary>
    /// 确认支付数据
    /// </summary>
    public class ConfirmPaymentData
    {
        /// <summary>
        /// Wire shape for the confirm-payment payload; keys match ConfirmPaymentResult's fields
        /// one-to-one.
        /// </summary>
        [JsonProperty("order_no")]
        public string OrderNo { get; set; } = string.Empty;

        [JsonProperty("remaining_drawings")]
        public int RemainingDrawings { get; set; }

        [JsonProperty("added_drawings")]
        public int AddedDrawings { get; set; }

        [JsonProperty("paid_at")]
        public string PaidAt { get; set; } = string.Empty;
    }

    /// <summary>
    /// 购买记录条目
    /// </summary>
    public class PaymentRecord
    {
        /// <summary>
        /// One purchase row as returned by the server; every field is filled independently by
        /// deserialization.
        /// </summary>
        [JsonProperty("order_no")]
        public string OrderNo { get; set; } = string.Empty;

        [JsonProperty("package_name")]
        public string PackageName { get; set; } = string.Empty;

        [JsonProperty("drawings_count")]
        public int DrawingsCount { get; set; }

        [JsonProperty("amount")]
        public int Amount { get; set; }

        /// <summary>
        /// AmountYuan arrives as its own decimal beside the integer Amount. Nothing here checks
        /// that AmountYuan equals Amount / 100.
        /// </summary>
        [JsonProperty("amount_yuan")]
        public decimal AmountYuan { get; set; }

        /// <summary>
        /// PayChannel and PayStatus are free-form strings; this type defines no fixed list of
        /// values.
        /// </summary>
        [JsonProperty("pay_channel")]
        public string PayChannel { get; set; } = string.Empty;

        [JsonProperty("pay_status")]
        public string PayStatus { get; set; } = string.Empty;

        [JsonProperty("trade_no")]
        public string TradeNo { get; set; } = string.Empty;

        [JsonProperty("paid_at")]
        public string PaidAt { get; set; } = string.Empty;

        [JsonProperty("created_at")]
        public string CreatedAt { get; set; } = string.Empty;
    }

    /// <summary>
    /// 购买记录数据（API data字段）
    /// </summary>
    public class PaymentRecordsData
    {
        /// <summary>
        /// Total is the server's count and need not equal Records.Count, for example when the
        /// records are only one page of the total.
        /// </summary>
        [JsonProperty("total")]
        public int Total { get; set; }

        [JsonProperty("records")]
        public List<PaymentRecord> Records { get; set; } = new List<PaymentRecord>();
    }

    /// <summary>
    /// 购买记录结果
    /// </summary>
    public class PaymentRecordsResult
    {
        /// <summary>
        /// Plain result wrapping PaymentRecordsData with Success and Message; Records starts empty
        /// so a failed result can still be iterated.
        /// </summary>
        public bool Success { get; set; }
        public int Total { get; set; }
        public List<PaymentRecord> Records { get; set; } = new List<PaymentRecord>();
        public string Message { get; set; } = string.Empty;
    }
}
