// The stand-in server's routes (see Program.cs). Answers use the shapes the program parses:
// {"code": 200, "message": ..., "data": ...} on success, {"detail": ...} with an HTTP error otherwise.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace EvbeVio.StubServer
{
    public class UsageRecord
    {
        public int Id; public string Owner = ""; public string DrawingName = ""; public string TargetLanguage = "";
        public int TextCount; public int TranslateCount; public DateTime CreatedAt;
    }

    public class Order
    {
        public string OrderNo = ""; public string Phone = ""; public int PackageId; public string Channel = "";
        public string Status = "pending"; public DateTime CreatedAt;
    }

    public record Package(int Id, string Name, int DrawingsCount, int Price);

    /// <summary>
    /// The stub's memory. Drawings start at none for every machine and account and nothing here
    /// grants any: only test code may put drawings into <see cref="Drawings"/>.
    /// </summary>
    public class StubStore
    {
        /// <summary>Drawings left, by account phone or, signed out, by machine fingerprint.</summary>
        public ConcurrentDictionary<string, int> Drawings { get; } = new();
        public ConcurrentDictionary<string, string> Codes { get; } = new();
        public ConcurrentDictionary<string, string> Tokens { get; } = new();
        public List<UsageRecord> Usage { get; } = new();
        public List<Order> Orders { get; } = new();
        public ConcurrentDictionary<string, int> GatewayOrders { get; } = new();
        public string? LatestVersion { get; set; }
        public string? InstallerPath { get; set; }

        public static readonly Package[] Packages =
        {
            new Package(1, "基础包", 10, 990),
            new Package(2, "标准包", 50, 3990),
            new Package(3, "专业包", 200, 12900),
        };
    }

    public static class Stub
    {
        // A 1×1 PNG: the payment code image of the scan-pay stand-in.
        private const string CodeImage = "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mP8z8DwHwAFBQIAX8jx0gAAAABJRU5ErkJggg==";

        public static WebApplication Create(string[] args, StubStore store)
        {
            var builder = WebApplication.CreateBuilder(args);
            builder.Logging.SetMinimumLevel(LogLevel.Warning);
            var app = builder.Build();

            IResult Ok(object? data, string message = "success") => Results.Json(new { code = 200, message, data });
            IResult Error(int status, string detail) => Results.Json(new { detail }, statusCode: status);
            string? Bearer(HttpRequest r) => r.Headers.Authorization.ToString() is var h && h.StartsWith("Bearer ") && h.Length > 7 ? h[7..] : null;
            string? Phone(string? token) => token != null && store.Tokens.TryGetValue(token, out var phone) ? phone : null;
            int Left(string owner) => store.Drawings.GetValueOrDefault(owner);

            // The account of a known token, else the machine; null for a token the stub never gave.
            string? Owner(HttpRequest r, string? fingerprint, string? bodyToken = null)
            {
                var token = Bearer(r) ?? (string.IsNullOrEmpty(bodyToken) ? null : bodyToken);
                return token == null ? fingerprint ?? "" : Phone(token);
            }

            app.MapPost("/api/auth/send-code", (JsonElement body) =>
            {
                var phone = Str(body, "phone");
                if (string.IsNullOrEmpty(phone)) return Error(400, "手机号不能为空");
                var code = RandomNumberGenerator.GetInt32(0, 1_000_000).ToString("D6");
                store.Codes[phone] = code;
                Console.WriteLine($"[SMS] {phone}: {code}");
                return Ok(null, "验证码已发送");
            });

            app.MapPost("/api/auth/login", (JsonElement body) =>
            {
                var phone = Str(body, "phone");
                if (!store.Codes.TryGetValue(phone, out var code) || code != Str(body, "code")) return Error(400, "验证码错误");
                store.Codes.TryRemove(phone, out _);
                var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
                store.Tokens[token] = phone;
                return Ok(new { token, remaining_drawings = Left(phone), is_permanent = false }, "登录成功");
            });

            app.MapGet("/api/auth/check", (string? token) => Phone(token) != null ? Ok(null) : Error(401, "登录已失效"));

            app.MapGet("/api/quota/check", (HttpRequest r, string? machine_fingerprint) =>
            {
                var phone = Phone(Bearer(r));
                var owner = phone ?? machine_fingerprint ?? "";
                int used;
                lock (store.Usage) used = store.Usage.Count(u => u.Owner == owner);
                return Ok(new { remaining_drawings = Left(owner), is_logged_in = phone != null, total_used = used, free_used = 0, is_permanent = false });
            });

            app.MapPost("/api/translate", (HttpRequest r, JsonElement body) =>
            {
                var owner = Owner(r, Str(body, "machine_fingerprint"), Str(body, "token"));
                if (owner == null) return Error(401, "登录已过期");
                if (Left(owner) <= 0) return Error(402, "额度不足，请登录或购买");
                var language = Str(body, "target_language");
                var texts = body.TryGetProperty("texts", out var t) && t.ValueKind == JsonValueKind.Array ? t.EnumerateArray().Select(x => x.GetString() ?? "").ToList() : new List<string>();
                if (body.TryGetProperty("total_texts", out var total) && total.ValueKind == JsonValueKind.Number)
                {
                    var name = Str(body, "drawing_name");
                    lock (store.Usage)
                    {
                        var record = store.Usage.FirstOrDefault(u => u.Owner == owner && u.DrawingName == name && u.TargetLanguage == language);
                        if (record == null) store.Usage.Add(record = new UsageRecord { Id = store.Usage.Count + 1, Owner = owner, DrawingName = name, TargetLanguage = language, CreatedAt = DateTime.Now });
                        record.TextCount = total.GetInt32();
                        record.TranslateCount++;
                    }
                }
                return Ok(new { translations = texts.Select(x => Translate(x, language)), remaining_drawings = Left(owner), used_from_quota = false });
            });

            app.MapPost("/api/quota/consume", (HttpRequest r, JsonElement body) =>
            {
                var owner = Owner(r, Str(body, "machine_fingerprint"));
                if (owner == null) return Error(401, "登录已过期");
                lock (store.Drawings)
                {
                    var left = Left(owner);
                    if (left <= 0) return Error(402, "额度不足");
                    store.Drawings[owner] = left - 1;
                    return Ok(new { remaining_drawings = left - 1, is_logged_in = Phone(Bearer(r)) != null });
                }
            });

            app.MapGet("/api/quota/usage", (HttpRequest r, string? machine_fingerprint, int? page, int? page_size) =>
            {
                var owner = Owner(r, machine_fingerprint);
                if (owner == null) return Error(401, "登录已过期");
                int p = Math.Max(1, page ?? 1), size = Math.Max(1, page_size ?? 20);
                List<UsageRecord> mine;
                lock (store.Usage) mine = store.Usage.Where(u => u.Owner == owner).OrderByDescending(u => u.Id).ToList();
                return Ok(new
                {
                    total = mine.Count,
                    total_translations = mine.Sum(u => u.TranslateCount),
                    page = p,
                    page_size = size,
                    total_pages = (mine.Count + size - 1) / size,
                    items = mine.Skip((p - 1) * size).Take(size).Select(u => new { id = u.Id, drawing_name = u.DrawingName, text_count = u.TextCount, target_language = u.TargetLanguage, created_at = u.CreatedAt.ToString("yyyy-MM-dd HH:mm:ss"), translate_count = u.TranslateCount })
                });
            });

            app.MapGet("/api/packages", () => Ok(StubStore.Packages.Select(p => new { id = p.Id, name = p.Name, drawings_count = p.DrawingsCount, price = p.Price, description = $"包含 {p.DrawingsCount} 张图纸", sort_order = p.Id, is_active = 1 })));

            // Creates a pending order for a signed-in account.
            IResult NewOrder(HttpRequest r, int packageId, string orderNo, string channel, Func<Order, Package, object> answer)
            {
                var phone = Phone(Bearer(r));
                if (phone == null) return Error(401, "请先登录");
                var package = StubStore.Packages.FirstOrDefault(p => p.Id == packageId);
                if (package == null) return Error(400, "套餐不存在");
                var order = new Order { OrderNo = orderNo, Phone = phone, PackageId = packageId, Channel = channel, CreatedAt = DateTime.Now };
                lock (store.Orders) store.Orders.Add(order);
                return Ok(answer(order, package));
            }

            Order? FindOrder(string no) { lock (store.Orders) return store.Orders.FirstOrDefault(o => o.OrderNo == no); }

            app.MapPost("/api/scan-pay/create", (HttpRequest r, JsonElement body) =>
                NewOrder(r, Int(body, "package_id"), "SP" + DateTime.Now.ToString("yyyyMMddHHmmss") + RandomNumberGenerator.GetInt32(1000, 10000), Str(body, "payment_method"), (o, p) => new
                {
                    order_no = o.OrderNo,
                    amount = p.Price / 100m,
                    drawings_count = p.DrawingsCount,
                    package_name = p.Name,
                    payment_method = o.Channel,
                    qrcode_base64 = "",
                    payment_code_base64 = CodeImage,
                    instructions = $"请扫码支付 ¥{p.Price / 100m:F2}，付款后自动到账",
                    expired_at = o.CreatedAt.AddMinutes(30).ToString("yyyy-MM-dd HH:mm:ss")
                }));

            app.MapGet("/api/scan-pay/status/{no}", (string no) =>
                FindOrder(no) is Order o ? Ok(new { order_no = o.OrderNo, status = o.Status, granted_drawings = 0, paid_at = "" }) : Error(404, "订单不存在"));

            app.MapPost("/api/pay/create-wxpay-order", (HttpRequest r, JsonElement body) =>
                NewOrder(r, Int(body, "package_id"), Str(body, "order_no"), "wechat", (o, p) => new
                {
                    order_no = o.OrderNo, amount = p.Price, package_name = p.Name, drawings_count = p.DrawingsCount, pay_url = "",
                    expired_at = o.CreatedAt.AddHours(2).ToString("yyyy-MM-dd HH:mm:ss")
                }));

            app.MapPost("/api/pay/confirm", (HttpRequest r, JsonElement body) =>
            {
                if (Phone(Bearer(r)) == null) return Error(401, "请先登录");
                var order = FindOrder(Str(body, "order_no"));
                return order == null ? Error(404, "订单不存在") : Error(400, "订单未支付");
            });

            app.MapGet("/api/pay/records", (HttpRequest r, int? limit) =>
            {
                var phone = Phone(Bearer(r));
                if (phone == null) return Error(401, "请先登录");
                List<Order> mine;
                lock (store.Orders) mine = store.Orders.Where(o => o.Phone == phone).OrderByDescending(o => o.CreatedAt).Take(limit ?? 50).ToList();
                return Ok(new
                {
                    total = mine.Count,
                    records = mine.Select(o => (o, p: StubStore.Packages.First(p => p.Id == o.PackageId))).Select(x => new
                    {
                        order_no = x.o.OrderNo, package_name = x.p.Name, drawings_count = x.p.DrawingsCount, amount = x.p.Price, amount_yuan = x.p.Price / 100m,
                        pay_channel = x.o.Channel, pay_status = x.o.Status, trade_no = "", paid_at = "", created_at = x.o.CreatedAt.ToString("yyyy-MM-dd HH:mm:ss")
                    })
                });
            });

            // The WeChat Pay gateway: orders are created with a code_url and never paid.
            app.MapPost("/api/v3/wxpay/orders", (HttpRequest r, JsonElement body) =>
            {
                if (Bearer(r) == null) return Results.Json(new { success = false, error = "API Key无效" }, statusCode: 401);
                var no = Str(body, "out_trade_no");
                store.GatewayOrders[no] = Int(body, "total_fee");
                return Results.Json(new { success = true, data = new { order_id = store.GatewayOrders.Count, out_trade_no = no, trade_type = Str(body, "trade_type"), code_url = "weixin://wxpay/bizpayurl?pr=" + no } });
            });

            app.MapGet("/api/v3/wxpay/orders/{no}", (HttpRequest r, string no) =>
                Bearer(r) == null ? Results.Json(new { success = false, error = "API Key无效" }, statusCode: 401)
                : store.GatewayOrders.TryGetValue(no, out var fee) ? Results.Json(new { success = true, total_fee = fee, trade_state = "NOTPAY", trade_state_desc = "订单未支付", out_trade_no = no })
                : Results.Json(new { success = false, error = "订单不存在" }, statusCode: 404));

            // The model endpoint: one "[n] …" line per numbered line of the user message, as far as max_tokens (in characters) allows.
            app.MapPost("/v1/chat/completions", (HttpRequest r, JsonElement body) =>
            {
                // Any non-empty bearer value passes; OpenAI answers 401 for a key it did not
                // issue.
                if (Bearer(r) == null) return Results.Json(new { error = new { message = "Invalid API key" } }, statusCode: 401);
                var messages = body.GetProperty("messages").EnumerateArray().ToList();
                string Content(string role) => string.Join("\n", messages.Where(m => Str(m, "role") == role).Select(m => Str(m, "content")));
                // A real model follows any wording; this stub reads the target language only from
                // a 翻译成…。 phrase in the system messages, else English.
                var language = Regex.Match(Content("system"), "翻译成(.+?)。") is { Success: true } m ? m.Groups[1].Value : "English";
                var limit = body.TryGetProperty("max_tokens", out var max) ? max.GetInt32() : int.MaxValue;
                var lines = new List<string>();
                // Only user lines shaped like [3] text get an answer; other lines are ignored.
                foreach (Match line in Regex.Matches(Content("user"), @"^\[(\d+)\] (.*)$", RegexOptions.Multiline))
                {
                    var answer = $"[{line.Groups[1].Value}] {Translate(line.Groups[2].Value.TrimEnd('\r'), language)}";
                    if (lines.Sum(l => l.Length + 1) + answer.Length > limit) break;
                    lines.Add(answer);
                }
                // The reply lacks OpenAI's usage and created fields, and finish_reason is always
                // stop, even where max_tokens cut lines off; OpenAI reports length for a cut
                // reply.
                return Results.Json(new { id = "chatcmpl-stub", @object = "chat.completion", model = Str(body, "model"), choices = new[] { new { index = 0, message = new { role = "assistant", content = string.Join("\n", lines) }, finish_reason = "stop" } } });
            });

            app.MapGet("/api/version", (HttpRequest r) => store.LatestVersion == null ? Ok(null)
                : Ok(new { version = store.LatestVersion, change_log = $"- 版本 {store.LatestVersion}", is_mandatory = false, download_url = $"{r.Scheme}://{r.Host}/api/download/{Path.GetFileName(store.InstallerPath)}" }));

            app.MapGet("/api/download/{name}", (string name) =>
                store.InstallerPath != null && File.Exists(store.InstallerPath) && name == Path.GetFileName(store.InstallerPath)
                    ? Results.File(Path.GetFullPath(store.InstallerPath), "application/octet-stream", name) : Error(404, "文件不存在"));

            return app;
        }

        /// <summary>The stub's translation: the text marked with its target language.</summary>
        public static string Translate(string text, string language) => $"<{language}>{text}";

        private static string Str(JsonElement e, string name) => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";
        private static int Int(JsonElement e, string name) => e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetInt32() : 0;
    }
}
