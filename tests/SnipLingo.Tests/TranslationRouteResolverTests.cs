/*
 * Tests TranslationRouteResolver, which turns a chosen provider kind, the app settings and stored
 * credentials into a route. The route is either direct to a configured provider, or to hosted
 * NiuTrans or the hosted AI route when nothing usable is configured. None is an all-empty
 * credential set; ConfiguredFor fills in only the fields each provider needs, and with-copies add
 * or remove fields. The tests show Auto picking the first configured provider in the resolver's
 * own order, while an explicit choice is never swapped for a different direct provider.
 */
using SnipLingo.Core.Models;
using SnipLingo.Core.Translation;
using SnipLingo.Services;
using static SnipLingo.Core.Translation.TranslationProviderKind;

namespace SnipLingo.Tests;

public sealed class TranslationRouteResolverTests
{
    /// <summary>
    /// Every credential field is empty; tests build variants from this with with-expressions.
    /// </summary>
    private static readonly TranslationCredentials None =
        new("", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "");
    /// <summary>
    /// Tests show NoAi leaves the OpenAI-compatible route unconfigured, while Ai supplies a valid
    /// endpoint and model.
    /// </summary>
    private static readonly AppSettings NoAi = new();
    private static readonly AppSettings Ai = new() { BaseUrl = "https://llm.example.com/v1", Model = "qwen" };

    /// <summary>
    /// Gives each kind the minimum fields it needs; any kind not listed, such as Auto or
    /// OpenAiCompatible, throws.
    /// </summary>
    private static TranslationCredentials ConfiguredFor(TranslationProviderKind kind) => kind switch
    {
        TencentCloud => None with { TencentSecretId = "id", TencentSecretKey = "key" },
        MicrosoftTranslator => None with { MicrosoftSubscriptionKey = "key" },
        BaiduGeneral => None with { BaiduAppId = "id", BaiduSecretKey = "key" },
        Aliyun => None with { AliyunAccessKeyId = "id", AliyunAccessKeySecret = "secret" },
        HuaweiCloud => None with { HuaweiAccessKey = "ak", HuaweiSecretKey = "sk", HuaweiProjectId = "project" },
        Volcengine => None with { VolcengineAccessKeyId = "id", VolcengineSecretAccessKey = "secret" },
        NiuTrans => None with { NiuTransAppId = "id", NiuTransApiKey = "key" },
        Youdao => None with { YoudaoAppKey = "key", YoudaoAppSecret = "secret" },
        Iflytek => None with { IflytekAppId = "id", IflytekApiKey = "key", IflytekApiSecret = "secret" },
        GoogleCloud => None with { GoogleApiKey = "key" },
        Yandex => None with { YandexApiKey = "key" },
        _ => throw new ArgumentOutOfRangeException(nameof(kind)),
    };

    [Theory]
    [InlineData(TencentCloud)]
    [InlineData(MicrosoftTranslator)]
    [InlineData(BaiduGeneral)]
    [InlineData(Aliyun)]
    [InlineData(HuaweiCloud)]
    [InlineData(Volcengine)]
    [InlineData(NiuTrans)]
    [InlineData(Youdao)]
    [InlineData(Iflytek)]
    [InlineData(GoogleCloud)]
    [InlineData(Yandex)]
    public void ConfiguredServiceGoesDirectAndUnconfiguredOneGoesToHostedNiuTrans(TranslationProviderKind kind)
    {
        // For each kind: the explicit choice with its fields goes direct, Auto with only those
        // fields picks it, and the explicit choice with nothing configured goes to hosted
        // NiuTrans.
        Assert.Equal(TranslationRoute.Direct(kind), TranslationRouteResolver.Resolve(kind, NoAi, ConfiguredFor(kind)));
        Assert.Equal(TranslationRoute.Direct(kind), TranslationRouteResolver.Resolve(Auto, NoAi, ConfiguredFor(kind)));
        Assert.Equal(TranslationRoute.ManagedNiuTrans, TranslationRouteResolver.Resolve(kind, NoAi, None));
    }

    [Fact]
    public void MissingOrBlankFieldLeavesServiceUnconfigured()
    {
        (TranslationProviderKind Kind, TranslationCredentials Credentials)[] cases =
        [
            (TencentCloud, None with { TencentSecretId = "id" }),
            (BaiduGeneral, None with { BaiduSecretKey = "key" }),
            (HuaweiCloud, None with { HuaweiAccessKey = "ak", HuaweiSecretKey = "sk" }),
            (Iflytek, None with { IflytekAppId = "id", IflytekApiKey = "key" }),
            (NiuTrans, None with { NiuTransAppId = "  ", NiuTransApiKey = "key" }),
        ];

        // Each case lacks one required field or has a whitespace-only one, so the route is hosted
        // NiuTrans and no provider counts as configured.
        foreach (var (kind, credentials) in cases)
        {
            Assert.Equal(TranslationRoute.ManagedNiuTrans, TranslationRouteResolver.Resolve(kind, NoAi, credentials));
            Assert.Empty(TranslationRouteResolver.GetConfiguredProviders(NoAi, credentials));
        }
    }

    /// <summary>
    /// The base URL must be an absolute http or https address, with surrounding spaces allowed, and
    /// the model must not be blank; no key is needed. A failure routes to ManagedAi, not
    /// ManagedNiuTrans.
    /// </summary>
    [Theory]
    [InlineData("https://llm.example.com/v1", "qwen", true)]
    [InlineData(" http://localhost:11434/v1 ", "llama3", true)]
    [InlineData("llm.example.com/v1", "qwen", false)]
    [InlineData("ftp://llm.example.com/v1", "qwen", false)]
    [InlineData("", "qwen", false)]
    [InlineData("https://llm.example.com/v1", " ", false)]
    public void OpenAiNeedsValidEndpointAndModelButNoKey(string baseUrl, string model, bool direct)
    {
        var settings = new AppSettings { BaseUrl = baseUrl, Model = model };

        var route = TranslationRouteResolver.Resolve(OpenAiCompatible, settings, None);

        Assert.Equal(direct ? TranslationRoute.Direct(OpenAiCompatible) : TranslationRoute.ManagedAi, route);
    }

    [Fact]
    public void AutoTakesFirstConfiguredInOrderWhileExplicitChoiceIsNeverSwapped()
    {
        // Google, Youdao and Baidu are all configured here, with Google's fields filled first.
        var several = ConfiguredFor(GoogleCloud) with
        {
            YoudaoAppKey = "key", YoudaoAppSecret = "secret", BaiduAppId = "id", BaiduSecretKey = "key",
        };

        // Auto picks Baidu although Google was filled first, so the order comes from the resolver:
        // OpenAiCompatible, Baidu, Youdao, Google, as GetConfiguredProviders lists them.
        Assert.Equal(TranslationRoute.Direct(BaiduGeneral), TranslationRouteResolver.Resolve(Auto, NoAi, several));
        Assert.Equal(TranslationRoute.Direct(OpenAiCompatible), TranslationRouteResolver.Resolve(Auto, Ai, several));
        Assert.Equal(new[] { OpenAiCompatible, BaiduGeneral, Youdao, GoogleCloud }, TranslationRouteResolver.GetConfiguredProviders(Ai, several));
        // An unconfigured explicit Tencent choice goes to hosted NiuTrans even though four other
        // providers are configured.
        Assert.Equal(TranslationRoute.ManagedNiuTrans, TranslationRouteResolver.Resolve(TencentCloud, Ai, several));
        Assert.Equal(TranslationRoute.ManagedNiuTrans, TranslationRouteResolver.Resolve(Auto, NoAi, None));
    }
}
