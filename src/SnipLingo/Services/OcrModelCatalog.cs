/*
 * Declares a fixed catalog of optional OCR recognition models. Each definition has a language tag,
 * a display name, a local directory name and an ordered list of files, and each file carries an
 * expected byte length, a SHA-256 digest and download URLs. Most script models come from
 * CreateScriptModel, which derives the directory and dictionary URL from the tag, while Korean,
 * Enhanced and Tiny are written out in full. DownloadableModels gathers the twelve definitions,
 * and BuiltInStatuses lists five built-in languages fixed as Ready. CreateStatus turns a
 * definition plus a state and progress into a status record that is not built in.
 */
using System.Net.Http;

namespace SnipLingo.Services;

/// <summary>
/// Status snapshot for one language row. IsBuiltIn separates the fixed entries in BuiltInStatuses
/// (true) from those produced by CreateStatus (false), and ErrorMessage stays null unless a caller
/// supplies one.
/// </summary>
internal sealed record OcrLanguageModelStatus(
    string LanguageTag,
    string DisplayName,
    bool IsBuiltIn,
    OcrLanguageModelState State,
    double Progress,
    string? ErrorMessage = null);

/// <summary>
/// One file of a model: ExpectedLength is its size in bytes and Sha256 its 64-character hex digest.
/// Every file in this catalog lists exactly one URL in DownloadUrls.
/// </summary>
internal sealed record OcrModelFile(
    string FileName,
    long ExpectedLength,
    string Sha256,
    IReadOnlyList<string> DownloadUrls);

/// <summary>
/// Files is positional, not keyed by name: the properties below read fixed indexes, so every
/// definition must list the recognizer first and the dictionary second.
/// </summary>
internal sealed record OcrLanguageModelDefinition(
    string LanguageTag,
    string DisplayName,
    string DirectoryName,
    IReadOnlyList<OcrModelFile> Files)
{
    internal string RecognizerFileName => Files[0].FileName;
    internal string DictionaryFileName => Files[1].FileName;
    /// <summary>
    /// Only Tiny lists a third file in this catalog, so DetectorFileName works only for Tiny. On
    /// the two-file definitions, index 2 is past the end of Files and the read fails.
    /// </summary>
    internal string DetectorFileName => Files[2].FileName;
}

internal static class OcrModelCatalog
{
    internal const string KoreanLanguageTag = "ko";
    internal const string KoreanDirectoryName = "v5";
    internal const string EnhancedLanguageTag = "enhanced";
    internal const string EnhancedDirectoryName = "v6-medium";
    internal const string TinyLanguageTag = "tiny";
    internal const string TinyDirectoryName = "v6-tiny";
    internal const string TibetanLanguageTag = "bo";
    internal const string LatinLanguageTag = "latin";
    internal const string CyrillicLanguageTag = "cyrillic";
    internal const string EslavLanguageTag = "eslav";
    internal const string ArabicLanguageTag = "arabic";
    internal const string DevanagariLanguageTag = "devanagari";
    internal const string ThaiLanguageTag = "th";
    internal const string GreekLanguageTag = "el";
    internal const string TamilLanguageTag = "ta";
    internal const string TeluguLanguageTag = "te";
    /// <summary>
    /// This is a const, so RecOnnxUrl and RecDictUrl can use it even while the static properties
    /// below are still being initialized.
    /// </summary>
    private const string ModelScopeBase = "https://www.modelscope.cn/models/RapidAI/RapidOCR/resolve/v3.9.2";

    /// <summary>
    /// Korean is written out instead of built by CreateScriptModel for two reasons. Its directory
    /// name is KoreanDirectoryName rather than its tag, and its dictionary sits under the
    /// korean_PP-OCRv5_rec_mobile folder, which the ko tag would turn into ko_PP-OCRv5_rec_mobile.
    /// </summary>
    internal static OcrLanguageModelDefinition Korean { get; } = new(
        KoreanLanguageTag,
        "한국어",
        KoreanDirectoryName,
        [
            new OcrModelFile(
                "korean_PP-OCRv5_rec_mobile.onnx",
                13_488_748,
                "cd6e2ea50f6943ca7271eb8c56a877a5a90720b7047fe9c41a2e541a25773c9b",
                [RecOnnxUrl("korean_PP-OCRv5_rec_mobile.onnx")]),
            new OcrModelFile(
                "ppocrv5_korean_dict.txt",
                47_451,
                "a88071c68c01707489baa79ebe0405b7beb5cca229f4fc94cc3ef992328802d7",
                [RecDictUrl("korean_PP-OCRv5_rec_mobile", "ppocrv5_korean_dict.txt")])
        ]);

    /// <summary>
    /// Enhanced and Tiny put their PP-OCRv6 paths inline, because RecOnnxUrl and RecDictUrl only
    /// build PP-OCRv5 paths.
    /// </summary>
    internal static OcrLanguageModelDefinition Enhanced { get; } = new(
        EnhancedLanguageTag,
        "高精度（手写增强）",
        EnhancedDirectoryName,
        [
            new OcrModelFile(
                "PP-OCRv6_rec_medium.onnx",
                76_629_984,
                "eef444829dbbe18d7fea59a3f6eb75647518d2b3a9568d27c92e42940204894b",
                [$"{ModelScopeBase}/onnx/PP-OCRv6/rec/PP-OCRv6_rec_medium.onnx"]),
            new OcrModelFile(
                "ppocrv6_dict.txt",
                74_947,
                "b5f2bfe2bdd9448429e3e82b51c789775d9b42f2403d082b00662eb77e401c5d",
                [$"{ModelScopeBase}/paddle/PP-OCRv6/rec/PP-OCRv6_rec_medium/ppocrv6_dict.txt"])
        ]);

    /// <summary>
    /// The third entry is the detector file read through DetectorFileName. It comes after the
    /// dictionary to keep the index order the definition record relies on.
    /// </summary>
    internal static OcrLanguageModelDefinition Tiny { get; } = new(
        TinyLanguageTag,
        "极速（Tiny 模型，仅中英文）",
        TinyDirectoryName,
        [
            new OcrModelFile(
                "PP-OCRv6_rec_tiny.onnx",
                4_489_813,
                "e16e242de5937ad92609223f19bc2aff3727ee40b095f996907c24749bad251b",
                [$"{ModelScopeBase}/onnx/PP-OCRv6/rec/PP-OCRv6_rec_tiny.onnx"]),
            new OcrModelFile(
                "ppocrv6_tiny_dict.txt",
                27_156,
                "c5cbe34ef40c29c4df07ed012bf96569cb69a2d2a01a07027e9f13cb832bd9cd",
                [$"{ModelScopeBase}/paddle/PP-OCRv6/rec/PP-OCRv6_rec_tiny/ppocrv6_tiny_dict.txt"]),
            new OcrModelFile(
                "PP-OCRv6_det_tiny.onnx",
                1_829_618,
                "f42c0fbd294d95eac1a550e131b277dac97462c8025fa4b6c3cec1b7894bd3d5",
                [$"{ModelScopeBase}/onnx/PP-OCRv6/det/PP-OCRv6_det_tiny.onnx"])
        ]);

    /// <summary>
    /// Each script model passes the recognizer and dictionary names separately, yet the dictionary
    /// URL folder is derived from the tag, so the tag must match the recognizer file prefix. For
    /// example, the latin tag gives the folder latin_PP-OCRv5_rec_mobile, the stem of
    /// latin_PP-OCRv5_rec_mobile.onnx.
    /// </summary>
    internal static OcrLanguageModelDefinition Latin { get; } = CreateScriptModel(
        LatinLanguageTag,
        "拉丁语系（法/德/西/葡/意/越/印尼/马来/土耳其）",
        "latin_PP-OCRv5_rec_mobile.onnx",
        7_904_513,
        "b20bd37c168a570f583afbc8cd7925603890efbcdc000a59e22c269d160b5f5a",
        "ppocrv5_latin_dict.txt",
        1_634,
        "3c0a8a79b612653c25f765271714f71281e4e955962c153e272b7b8c1d2b13ff");

    internal static OcrLanguageModelDefinition Cyrillic { get; } = CreateScriptModel(
        CyrillicLanguageTag,
        "西里尔语系（俄/乌/保/塞等）",
        "cyrillic_PP-OCRv5_rec_mobile.onnx",
        8_074_092,
        "90f761b4bfcce0c8c561c0cb5c887b0971d3ec01c32164bdf7374a35b0982711",
        "ppocrv5_cyrillic_dict.txt",
        2_781,
        "db40aa52ceb112055be80c694afdf655d5d2c4f7873704524cc16a447ca913ba");

    internal static OcrLanguageModelDefinition Eslav { get; } = CreateScriptModel(
        EslavLanguageTag,
        "斯拉夫语系扩展（乌/保/塞等）",
        "eslav_PP-OCRv5_rec_mobile.onnx",
        7_911_802,
        "08705d6721849b1347d26187f15a5e362c431963a2a62bfff4feac578c489aab",
        "ppocrv5_eslav_dict.txt",
        1_663,
        "3e95f1581557162870cacdba5af91a4c6be2890710d395b0c3c7578e7ee5e6eb");

    internal static OcrLanguageModelDefinition Arabic { get; } = CreateScriptModel(
        ArabicLanguageTag,
        "阿拉伯语系（阿/波/乌尔都）",
        "arabic_PP-OCRv5_rec_mobile.onnx",
        8_023_828,
        "c1192e632d0baa9146ae5b756a0e635e3dc63c1733737ebfd1629e87144e9295",
        "ppocrv5_arabic_dict.txt",
        2_369,
        "7f92f7dbb9b75a4787a83bfb4f6d14a8ab515525130c9d40a9036f61cf6999e9");

    internal static OcrLanguageModelDefinition Devanagari { get; } = CreateScriptModel(
        DevanagariLanguageTag,
        "印地语（天城文）",
        "devanagari_PP-OCRv5_rec_mobile.onnx",
        7_940_361,
        "d6f0a906580e3fa6b324a318718f1f31f268b6ea8ef985f91c2012a37f52c91e",
        "ppocrv5_devanagari_dict.txt",
        1_943,
        "09c7440bfc5477e5c41052304b6b185aff8c4a5e8b2b4c23c1c706f6fe1ee9fc");

    internal static OcrLanguageModelDefinition Thai { get; } = CreateScriptModel(
        ThaiLanguageTag,
        "泰语",
        "th_PP-OCRv5_rec_mobile.onnx",
        7_915_294,
        "de541dd83161c241ff426f7ecfd602a0ba77d686cf3ab9a6c255ea82fd08006e",
        "ppocrv5_th_dict.txt",
        1_767,
        "57f5406f94bb6688fb7077f7be65f08bbd71cecf48c01ea26c522cb5c4836b7a");

    internal static OcrLanguageModelDefinition Greek { get; } = CreateScriptModel(
        GreekLanguageTag,
        "希腊语",
        "el_PP-OCRv5_rec_mobile.onnx",
        7_832_350,
        "b4368bccd557123c702b7549fee6cd1e94b581337d1c9b65310f109131542b7f",
        "ppocrv5_el_dict.txt",
        1_103,
        "31defc62c0c3ad3674a82da6192226a2ba98ef4ff014a7045cb88d59f9c3de31");

    internal static OcrLanguageModelDefinition Tamil { get; } = CreateScriptModel(
        TamilLanguageTag,
        "泰米尔语",
        "ta_PP-OCRv5_rec_mobile.onnx",
        7_909_926,
        "a42448808b7dea87597336f12438935f40353f1949e8360acd9e06b4da21bfe1",
        "ppocrv5_ta_dict.txt",
        1_723,
        "85b541352ae18dc6ba6d47152d8bf8adff6b0266e605d2eef2990c1bf466117b");

    internal static OcrLanguageModelDefinition Telugu { get; } = CreateScriptModel(
        TeluguLanguageTag,
        "泰卢固语",
        "te_PP-OCRv5_rec_mobile.onnx",
        7_923_102,
        "a3690451b50028a09a3316a1274f7c05728151ea3f8fd392696397a7fefcbd92",
        "ppocrv5_te_dict.txt",
        1_831,
        "42f83f5d3fdb50778e4fa5b66c58d99a59ab7792151c5e74f34b8ffd7b61c9d6");

    /// <summary>
    /// Static auto-property initializers run in declaration order, so this list must stay below
    /// every definition it names; placed above them, it would capture null entries. Tibetan is
    /// absent here and appears only among the built-ins.
    /// </summary>
    internal static IReadOnlyList<OcrLanguageModelDefinition> DownloadableModels { get; } =
    [
        Tiny,
        Korean,
        Enhanced,
        Latin,
        Eslav,
        Cyrillic,
        Arabic,
        Devanagari,
        Thai,
        Greek,
        Tamil,
        Telugu
    ];

    /// <summary>
    /// Built-in entries are built directly with IsBuiltIn true, state Ready and progress 1. They
    /// have no definition or files in this catalog.
    /// </summary>
    internal static IReadOnlyList<OcrLanguageModelStatus> BuiltInStatuses { get; } =
    [
        new("zh-Hans", "简体中文", true, OcrLanguageModelState.Ready, 1),
        new("zh-Hant", "繁体中文", true, OcrLanguageModelState.Ready, 1),
        new("en", "English", true, OcrLanguageModelState.Ready, 1),
        new("ja", "日本語", true, OcrLanguageModelState.Ready, 1),
        new(TibetanLanguageTag, "藏语（补充识别）", true, OcrLanguageModelState.Ready, 1)
    ];

    private static string RecOnnxUrl(string fileName)
        => $"{ModelScopeBase}/onnx/PP-OCRv5/rec/{fileName}";

    /// <summary>
    /// Example: RecDictUrl("th_PP-OCRv5_rec_mobile", "ppocrv5_th_dict.txt") yields ModelScopeBase
    /// followed by /paddle/PP-OCRv5/rec/th_PP-OCRv5_rec_mobile/ppocrv5_th_dict.txt.
    /// </summary>
    private static string RecDictUrl(string directoryName, string fileName)
        => $"{ModelScopeBase}/paddle/PP-OCRv5/rec/{directoryName}/{fileName}";

    /// <summary>
    /// Builds a two-file definition in recognizer-then-dictionary order and reuses the tag as
    /// DirectoryName. For Thai that gives the directory th, a recognizer URL under
    /// onnx/PP-OCRv5/rec and a dictionary under the th_PP-OCRv5_rec_mobile folder.
    /// </summary>
    private static OcrLanguageModelDefinition CreateScriptModel(
        string languageTag,
        string displayName,
        string recognizerFileName,
        long recognizerLength,
        string recognizerSha256,
        string dictionaryFileName,
        long dictionaryLength,
        string dictionarySha256)
        => new(
            languageTag,
            displayName,
            languageTag,
            [
                new OcrModelFile(
                    recognizerFileName,
                    recognizerLength,
                    recognizerSha256,
                    [RecOnnxUrl(recognizerFileName)]),
                new OcrModelFile(
                    dictionaryFileName,
                    dictionaryLength,
                    dictionarySha256,
                    [RecDictUrl(languageTag + "_PP-OCRv5_rec_mobile", dictionaryFileName)])
            ]);

    /// <summary>
    /// Copies only the tag and display name from the definition and always marks the status as not
    /// built in. State, progress and error message are passed through unchanged.
    /// </summary>
    internal static OcrLanguageModelStatus CreateStatus(
        OcrLanguageModelDefinition definition,
        OcrLanguageModelState state,
        double progress,
        string? errorMessage = null)
        => new(definition.LanguageTag, definition.DisplayName, false, state, progress, errorMessage);

    /// <summary>
    /// Convenience wrappers that fix the definition to Korean or Enhanced; CreateStatus does all
    /// the work.
    /// </summary>
    internal static OcrLanguageModelStatus CreateKoreanStatus(
        OcrLanguageModelState state,
        double progress,
        string? errorMessage = null)
        => CreateStatus(Korean, state, progress, errorMessage);

    internal static OcrLanguageModelStatus CreateEnhancedStatus(
        OcrLanguageModelState state,
        double progress,
        string? errorMessage = null)
        => CreateStatus(Enhanced, state, progress, errorMessage);
}
