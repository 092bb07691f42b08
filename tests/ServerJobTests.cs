/*
 * Runs the program's services over HTTP against a server started in the same process on a loopback
 * port. Tests read and write that server's store directly: they take SMS codes from it, set the
 * remaining drawings for a machine fingerprint or a phone, and set the latest version and
 * installer path. Each test builds a config aimed at the fixture URL and logs in where needed. The
 * jobs covered are the quota check, login and logout, drawing translation with cache and quota,
 * permanent accounts using their own model provider, packages and orders, usage records, and the
 * update check.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using EvbeVio.Models;
using EvbeVio.Services;
using EvbeVio.StubServer;
using Microsoft.AspNetCore.Builder;
using Xunit;

namespace EvbeVio.Tests
{
    /// <summary>The stand-in server, started in-process on a free loopback port.</summary>
    public sealed class StubServerFixture : IAsyncLifetime
    {
        /// <summary>
        /// Assigned in InitializeAsync, which xUnit runs before any test of the class; null! holds
        /// the slot until then.
        /// </summary>
        private WebApplication _app = null!;
        public StubStore Store { get; } = new StubStore();
        public string Url { get; private set; } = "";

        public async Task InitializeAsync()
        {
            // Port 0 lets the system pick a free port; the real address is read from Urls once the
            // app has started.
            _app = Stub.Create(new[] { "--urls", "http://127.0.0.1:0" }, Store);
            await _app.StartAsync();
            Url = _app.Urls.First();
        }

        public async Task DisposeAsync() => await _app.DisposeAsync();
    }

    /// <summary>The server-backed jobs, through the program's own services.</summary>
    public class ServerJobTests : IClassFixture<StubServerFixture>
    {
        private readonly StubServerFixture _stub;
        private readonly CallbackLogger _log = new CallbackLogger(_ => { });

        public ServerJobTests(StubServerFixture stub) => _stub = stub;

        /// <summary>
        /// Each call returns a new config aimed at the fixture, with every other setting at its
        /// default.
        /// </summary>
        private AppConfig Config() => new AppConfig { ServerUrl = _stub.Url };

        private async Task<(SiliconFlowTranslator Translator, string Phone)> LoggedIn()
        {
            // A random eight-digit suffix gives a fresh 139 number, so each login starts a new
            // account in the shared store.
            var phone = "139" + Random.Shared.Next(10000000, 99999999);
            var translator = new SiliconFlowTranslator(Config(), _log);
            Assert.True(await translator.SendVerificationCodeAsync(phone));
            // The code is taken from the store, where the server keeps what it would have sent by
            // SMS.
            Assert.True((await translator.LoginAsync(phone, _stub.Store.Codes[phone])).Success);
            return (translator, phone);
        }

        [Fact]
        public async Task Job1_StartChecksTheServer()
        {
            var api = new ServerApiService(_stub.Url, _log);
            // Removing the fingerprint's entry makes the machine unknown, so the quota reads no
            // quota, not logged in and zero drawings.
            _stub.Store.Drawings.TryRemove(api.MachineFingerprint, out _);

            var quota = await api.CheckQuotaAsync();

            Assert.Equal((false, false, 0), (quota.HasQuota, quota.IsLoggedIn, quota.RemainingDrawings));
            // Binding port 0 and stopping at once yields a port with no listener; the connection
            // failure comes back in Message rather than as an exception.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var closedPort = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            Assert.StartsWith("翻译服务失败", (await new ServerApiService($"http://127.0.0.1:{closedPort}", _log).CheckQuotaAsync()).Message);
        }

        [Fact]
        public async Task Job7And8_LogInWithTheSmsCodeAndLogOut()
        {
            var config = Config();
            var translator = new SiliconFlowTranslator(config, _log);
            Assert.True(await translator.SendVerificationCodeAsync("13700000001"));

            var wrong = await translator.LoginAsync("13700000001", "wrong");
            var login = await translator.LoginAsync("13700000001", _stub.Store.Codes["13700000001"]);

            Assert.Equal((false, "验证码错误"), (wrong.Success, wrong.Message));
            Assert.True(login.Success);
            Assert.Equal(login.Token, config.UserToken);
            // A fresh Load sees the token, so login writes it to the passed config and saves it.
            Assert.Equal(login.Token, AppConfig.Load().UserToken);
            var api = new ServerApiService(_stub.Url, _log);
            api.SetUserToken(login.Token);
            Assert.True(await api.CheckTokenValidAsync());
            Assert.True((await translator.CheckQuotaAsync()).IsLoggedIn);

            // Logout clears the token on the config, after which the quota check reports not
            // logged in.
            translator.Logout();

            Assert.Equal("", config.UserToken);
            Assert.False((await translator.CheckQuotaAsync()).IsLoggedIn);
            api.SetUserToken("never-given");
            Assert.False(await api.CheckTokenValidAsync());
        }

        [Fact]
        public async Task Job4_TranslatesADrawingThroughCacheServerAndQuota()
        {
            var extractor = new DxfTextExtractor(_log);
            var input = DxfTextTests.Write(DxfTextTests.Drawing("Hello " + Guid.NewGuid(), "Drawn " + Guid.NewGuid()));
            var translator = new SiliconFlowTranslator(Config(), _log);
            var fingerprint = translator.MachineFingerprint;
            // An account not logged in is counted by machine fingerprint; zero drawings makes the
            // next translation throw NoQuotaException.
            _stub.Store.Drawings[fingerprint] = 0;

            Assert.False((await translator.CheckQuotaAsync()).HasQuota);
            await Assert.ThrowsAsync<NoQuotaException>(() => translator.TranslateEntriesAsync(extractor.ExtractTexts(input), "English", drawingName: "a.dwg"));

            _stub.Store.Drawings[fingerprint] = 1;
            Assert.True((await translator.CheckQuotaAsync()).HasQuota);
            var entries = extractor.ExtractTexts(input);
            await translator.TranslateEntriesAsync(entries, "English", drawingName: "a.dwg");
            extractor.WriteBackTranslations(input, entries, input + ".out.dxf");
            // Consuming after write-back takes the single drawing: success with 0 remaining on
            // both sides, and a second call fails.
            var consumed = await translator.ConsumeQuotaAsync("a.dwg");

            var written = extractor.ExtractTexts(input + ".out.dxf").Select(e => e.OriginalText);
            Assert.Equal(entries.Select(e => Stub.Translate(e.OriginalText, "English")), written);
            Assert.Equal((true, 0, 0), (consumed.Success, consumed.RemainingDrawings, _stub.Store.Drawings[fingerprint]));
            Assert.False((await translator.ConsumeQuotaAsync("a.dwg")).Success);

            // Run again: every text comes from the cache, so the server (now out of drawings) is not asked.
            var again = extractor.ExtractTexts(input);
            // A new translator with no drawings left still fills every entry, because the first
            // run put these texts in the cache; the GUIDs in the drawing keep its first run from
            // finding cached rows.
            await new SiliconFlowTranslator(Config(), _log).TranslateEntriesAsync(again, "English", drawingName: "a.dwg");
            Assert.Equal(entries.Select(e => e.TranslatedText), again.Select(e => e.TranslatedText));

            var stranger = Config();
            stranger.UserToken = "never-given";
            // An unknown token makes the server call throw UnauthorizedException.
            await Assert.ThrowsAsync<UnauthorizedException>(() => new SiliconFlowTranslator(stranger, _log).TranslateBatchAsync(new List<string> { "Door" }, "English"));
        }

        [Fact]
        public async Task Job4And12_PermanentAccountsTranslateWithTheActiveModel()
        {
            var config = Config();
            config.IsPermanent = true;
            // The provider's base URL points at the fixture's /v1/ path, so model calls also go to
            // the fixture.
            config.LlmConfigs = new List<LlmProviderConfig> { new LlmProviderConfig { BaseUrl = _stub.Url + "/v1/", ApiKey = "key", ModelName = "model" } };
            var translator = new SiliconFlowTranslator(config, _log);
            // GUIDs keep these texts out of the cache; the third runs past 5000 characters.
            var entries = new[] { "Door " + Guid.NewGuid(), "Window " + Guid.NewGuid(), new string('x', 5000) + Guid.NewGuid() }
                .Select(t => new DxfTextEntry { OriginalText = t }).ToList();

            await translator.TranslateEntriesAsync(entries, "English");

            // The reply stops at max_tokens, so the long text has no line and keeps its original.
            Assert.Equal(new[] { Stub.Translate(entries[0].OriginalText, "English"), Stub.Translate(entries[1].OriginalText, "English"), entries[2].OriginalText },
                entries.Select(e => e.TranslatedText));
            // The permanent account consumes without a drawing name and still succeeds.
            Assert.True((await translator.ConsumeQuotaAsync()).Success);

            // Index 1 with one provider leaves no active config, and the call throws with the
            // settings message.
            config.ActiveLlmConfigIndex = 1;
            var missing = await Assert.ThrowsAsync<Exception>(() => translator.TranslateBatchAsync(new List<string> { "Door" }, "English"));
            Assert.Contains("请先配置大模型设置", missing.Message);
            config.ActiveLlmConfigIndex = 0;
            // A whitespace-only API key also makes the call throw.
            config.LlmConfigs[0].ApiKey = " ";
            await Assert.ThrowsAsync<Exception>(() => translator.TranslateBatchAsync(new List<string> { "Door" }, "English"));
        }

        [Fact]
        public async Task Job9To11_PackagesOrdersRecordsAndUsage()
        {
            var (translator, phone) = await LoggedIn();
            var api = new ServerApiService(_stub.Url, _log);
            api.SetUserToken(translator.GetUserToken());

            var packages = await api.GetPackagesAsync();
            var scan = await api.CreateScanPayOrderAsync(packages[0].Id);
            var status = await api.GetScanPayStatusAsync(scan.OrderNo);
            // The Wx pay calls take their own key and a base URL under /api/v3/wxpay/ on the
            // fixture.
            api.SetWxPayApiKey("key", _stub.Url + "/api/v3/wxpay/");
            // A GUID in the order number keeps each run's order new.
            var record = await api.CreateWxPayOrderRecordAsync(packages[1].Id, "XLT" + Guid.NewGuid().ToString("N"));
            var wx = await api.CreateWxPayOrderAsync(record.OrderNo, "套餐", packages[1].Price, phone);
            var wxStatus = await api.QueryWxPayOrderStatusAsync(record.OrderNo);
            var confirm = await api.ConfirmPaymentAsync(record.OrderNo);
            var records = await api.GetPaymentRecordsAsync();

            Assert.Equal("9.90", packages[0].FormattedPrice);
            Assert.True(scan.Success && scan.PaymentCodeBase64.Length > 0);
            Assert.Equal("pending", status.Status);
            Assert.True(wx.Success && wx.CodeUrl.Length > 0);
            Assert.Equal("NOTPAY", wxStatus.TradeState);
            // Confirming an unpaid order fails, and both orders are listed as pending; both lists
            // are sorted because record order is not asserted.
            Assert.False(confirm.Success);
            Assert.Equal(new[] { (record.OrderNo, "pending"), (scan.OrderNo, "pending") }.OrderBy(r => r.Item1),
                records.Records.Select(r => (r.OrderNo, r.PayStatus)).OrderBy(r => r.Item1));
            // Creating orders adds no drawings while they are unpaid.
            Assert.Equal(0, (await translator.CheckQuotaAsync()).RemainingDrawings);

            // A logged-in account's drawings are keyed by phone; one drawing lets the batch below
            // run.
            _stub.Store.Drawings[phone] = 1;
            await translator.TranslateBatchAsync(new List<string> { "Door", "Window" }, "English", "plan.dwg", totalTexts: 2);
            var usage = await api.GetUsageDetailAsync();

            // One batch with a drawing name and two texts records one usage item and one
            // translation in total.
            Assert.Equal(("plan.dwg", 2, 1), (usage.Items.Single().DrawingName, usage.Items.Single().TextCount, usage.TotalTranslations));
            // A service with no user token cannot create an order.
            Assert.False((await new ServerApiService(_stub.Url, _log).CreateScanPayOrderAsync(1)).Success);
        }

        [Fact]
        public async Task Job13_ANewerVersionOnTheServerIsOffered()
        {
            // The manager is built without arguments, so this saved config is the only place the
            // test gives it the fixture URL.
            Config().Save();
            var installer = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "setup.exe");
            File.WriteAllText(installer, "installer");
            _stub.Store.InstallerPath = installer;
            var manager = new UpdateManager();

            _stub.Store.LatestVersion = "99.0.0";
            var newer = await manager.CheckForUpdateAsync();
            _stub.Store.LatestVersion = manager.GetCurrentVersion();
            // With the server's version equal to the current one, the check returns null, meaning
            // no update is offered.
            var same = await manager.CheckForUpdateAsync();

            Assert.Equal("99.0.0", newer!.Version);
            // The offered download URL ends with the installer's file name.
            Assert.EndsWith("/setup.exe", newer.DownloadUrl);
            Assert.Null(same);
        }
    }
}
