/*
 * Checks the client for chat-completion style endpoints in both its plain and streaming paths. It
 * covers the request built from a TranslationRequest with replayed context, the reply shapes the
 * client accepts, and the retry from /v1 to the root path for a base URL with no path. It also
 * covers connection-test results and how HTTP, body and timeout errors become failure kinds with
 * the key redacted. Create serves one body and status; tests that need an answer per path build
 * the handler from a function and Reply.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using SnipLingo.Core.Translation;

namespace SnipLingo.Tests;

public sealed class OpenAiTranslationClientTests
{
    /// <summary>
    /// The model and key carry spaces that the client trims: the body names gpt-x and the header
    /// says Bearer sk-test.
    /// </summary>
    private static readonly TranslationEndpoint Endpoint = new("https://api.test/v1", " gpt-x ", " sk-test ");

    /// <summary>
    /// Builds a reply with a chosen media type, so tests can answer differently per path or send an
    /// event stream.
    /// </summary>
    private static HttpResponseMessage Reply(HttpStatusCode status, string body, string mediaType = "application/json")
        => new(status) { Content = new StringContent(body, Encoding.UTF8, mediaType) };

    private static (OpenAiTranslationClient, FakeHttpMessageHandler) Create(string json, HttpStatusCode status = HttpStatusCode.OK)
    {
        var handler = FakeHttpMessageHandler.Json(json, status);
        return (new OpenAiTranslationClient(new HttpClient(handler)), handler);
    }

    [Fact]
    public async Task Translate_sends_a_chat_completion_with_prompt_and_recent_context_and_reads_the_reply()
    {
        var (client, handler) = Create("""{"choices":[{"message":{"role":"assistant","content":"你好"}}]}""");
        // Eight entries: only the last six are replayed, and the one without a translation is dropped.
        var context = Enumerable.Range(0, 8)
            .Select(i => new TranslationContextEntry($"s{i}", i == 5 ? " " : $"t{i}", "Chinese"))
            .ToArray();

        // The third argument is an extra instruction that ends up in the system prompt.
        var result = await client.TranslateAsync(Endpoint, new TranslationRequest("Hello", "Chinese", "keep it formal", context));

        Assert.Equal("你好", result);
        var (request, body) = Assert.Single(handler.Requests);
        Assert.Equal(HttpMethod.Post, request.Method);
        Assert.Equal("https://api.test/v1/chat/completions", request.RequestUri!.AbsoluteUri);
        Assert.Equal("Bearer sk-test", request.Headers.Authorization!.ToString());
        var json = JsonDocument.Parse(body).RootElement;
        Assert.Equal("gpt-x", json.GetProperty("model").GetString());
        // The plain path asks for a reply that is not streamed and sends reasoning_effort set to
        // none.
        Assert.False(json.GetProperty("stream").GetBoolean());
        Assert.Equal("none", json.GetProperty("reasoning_effort").GetString());
        var messages = json.GetProperty("messages").EnumerateArray()
            .Select(m => (m.GetProperty("role").GetString(), m.GetProperty("content").GetString()))
            .ToArray();
        Assert.Equal("system", messages[0].Item1);
        Assert.Contains("into Chinese", messages[0].Item2);
        Assert.Contains("keep it formal", messages[0].Item2);
        // Taking the last six entries first leaves entries 2 to 7, and dropping entry 5 afterwards
        // leaves five pairs. Each pair is a user source followed by an assistant translation,
        // giving ten messages before the new text. Dropping entry 5 before taking six would have
        // kept six pairs starting from entry 1.
        Assert.Equal(
            [("user", "s2"), ("assistant", "t2"), ("user", "s3"), ("assistant", "t3"), ("user", "s4"), ("assistant", "t4"),
             ("user", "s6"), ("assistant", "t6"), ("user", "s7"), ("assistant", "t7"), ("user", "Hello")],
            messages[1..]);
    }

    /// <summary>
    /// Besides message content as a string, the client reads a top-level output_text, content as an
    /// array of text parts joined together, and a choice's text when the message content is blank.
    /// </summary>
    [Theory]
    [InlineData("""{"output_text":"Hi"}""")]
    [InlineData("""{"choices":[{"message":{"content":[{"type":"text","text":"H"},{"type":"text","text":"i"}]}}]}""")]
    [InlineData("""{"choices":[{"message":{"content":" "},"text":"Hi"}]}""")]
    public async Task Translate_reads_other_reply_shapes(string reply)
    {
        var (client, _) = Create(reply);

        Assert.Equal("Hi", await client.TranslateAsync(Endpoint, "你好", "en"));
    }

    /// <summary>
    /// A base with no path tries /v1/chat/completions first. It moves to /chat/completions after a
    /// 404, a 405, an HTML page, JSON with no reply in it, or text that is not JSON.
    /// </summary>
    [Theory]
    [InlineData(404, "{}", "application/json")]
    [InlineData(405, "", "text/plain")]
    [InlineData(200, "<html>home</html>", "text/html")]
    [InlineData(200, "{\"id\":1}", "application/json")]
    [InlineData(200, "not json", "text/plain")]
    public async Task A_bare_host_falls_back_from_v1_to_the_root_path(int firstStatus, string firstBody, string mediaType)
    {
        var handler = new FakeHttpMessageHandler(request => request.RequestUri!.AbsolutePath == "/v1/chat/completions"
            ? Reply((HttpStatusCode)firstStatus, firstBody, mediaType)
            : Reply(HttpStatusCode.OK, """{"choices":[{"message":{"content":"Hi"}}]}"""));
        var client = new OpenAiTranslationClient(new HttpClient(handler));

        // The padded base URL is trimmed before the paths are added.
        Assert.Equal("Hi", await client.TranslateAsync(Endpoint with { BaseUrl = " http://localhost:11434 " }, "你好", "en"));

        Assert.Equal(
            ["http://localhost:11434/v1/chat/completions", "http://localhost:11434/chat/completions"],
            handler.Requests.Select(r => r.Request.RequestUri!.AbsoluteUri));
    }

    /// <summary>
    /// A trailing slash is dropped, and a base that already ends in chat/completions is used as it
    /// stands. In both cases only one request is made.
    /// </summary>
    [Theory]
    [InlineData("https://api.test/v1/", "https://api.test/v1/chat/completions")]
    [InlineData("https://api.test/openai/chat/completions/", "https://api.test/openai/chat/completions")]
    public async Task A_base_with_a_path_gets_no_fallback(string baseUrl, string requestUri)
    {
        var (client, handler) = Create("""{"error":{"message":"no route"}}""", HttpStatusCode.NotFound);

        var error = await Assert.ThrowsAsync<TranslationException>(
            () => client.TranslateAsync(Endpoint with { BaseUrl = baseUrl }, "你好", "en"));

        // A 404 maps to BadResponse and keeps its status code, and the server's error message is
        // quoted.
        Assert.Equal((TranslationFailureKind.BadResponse, HttpStatusCode.NotFound), (error.FailureKind, error.StatusCode));
        Assert.Contains("no route", error.Message);
        Assert.Equal(requestUri, Assert.Single(handler.Requests).Request.RequestUri!.AbsoluteUri);
    }

    [Fact]
    public async Task Connection_test_reports_results_instead_of_throwing()
    {
        var (ok, okHandler) = Create("""{"choices":[{"message":{"content":"Connection test"}}]}""");
        // A blank key still lets the connection test succeed.
        Assert.True((await ok.TestConnectionAsync(Endpoint with { ApiKey = "  " })).IsSuccess);
        // Without a key no Authorization header goes out (local servers need none).
        Assert.Null(Assert.Single(okHandler.Requests).Request.Headers.Authorization);

        var (denied, _) = Create("""{"error":{"message":"Incorrect API key"}}""", HttpStatusCode.Unauthorized);
        var failed = await denied.TestConnectionAsync(Endpoint);
        Assert.Equal((false, TranslationFailureKind.Unauthorized), (failed.IsSuccess, failed.FailureKind));

        var (unused, unusedHandler) = Create("{}");
        // A non-HTTP scheme and a blank model are both refused before sending.
        Assert.Equal(TranslationFailureKind.BadResponse, (await unused.TestConnectionAsync(Endpoint with { BaseUrl = "ftp://api.test" })).FailureKind);
        Assert.Equal(TranslationFailureKind.BadResponse, (await unused.TestConnectionAsync(Endpoint with { Model = " " })).FailureKind);
        Assert.Empty(unusedHandler.Requests);
    }

    /// <summary>
    /// A 401 maps to Unauthorized even with an array body. An error field in a 200 reply, an empty
    /// choices list and broken JSON give BadResponse, and plain-text bodies are left out of the
    /// message.
    /// </summary>
    [Theory]
    [InlineData(401, """{"error":{"message":"Incorrect API key provided: sk-test"}}""", TranslationFailureKind.Unauthorized)]
    [InlineData(429, """{"message":"rate limit for sk-test"}""", TranslationFailureKind.RateLimited)]
    [InlineData(500, "upstream crashed", TranslationFailureKind.BadResponse)]
    [InlineData(401, """[{"error":"bad key"}]""", TranslationFailureKind.Unauthorized)]
    [InlineData(200, """{"error":"model not found for key sk-test"}""", TranslationFailureKind.BadResponse)]
    [InlineData(200, """{"choices":[]}""", TranslationFailureKind.BadResponse)]
    [InlineData(200, "{not json", TranslationFailureKind.BadResponse)]
    public async Task Error_replies_map_to_failure_kinds_with_the_key_redacted(int status, string body, TranslationFailureKind kind)
    {
        var (client, _) = Create(body, (HttpStatusCode)status);

        var error = await Assert.ThrowsAsync<TranslationException>(() => client.TranslateAsync(Endpoint, "你好", "en"));

        Assert.Equal(kind, error.FailureKind);
        Assert.DoesNotContain("sk-test", error.Message);
        Assert.DoesNotContain("crashed", error.Message);
        Assert.Equal(body.Contains("sk-test"), error.Message.Contains("<redacted>"));
    }

    [Fact]
    public async Task Streaming_reports_each_delta_and_returns_the_whole_text_after_a_fallback()
    {
        // The role-only delta carries no text and yields no callback. [DONE] ends the reading, so
        // the later event is never seen.
        const string events = """
            data: {"choices":[{"delta":{"role":"assistant"}}]}

            data: {"choices":[{"delta":{"content":"你"}}]}

            data: {"choices":[{"delta":{"content":"好"}}]}

            data: [DONE]

            data: {"choices":[{"delta":{"content":"ignored"}}]}
            """;
        // A 404 on the /v1 path sends the streaming call on to the root path as well.
        var handler = new FakeHttpMessageHandler(request => request.RequestUri!.AbsolutePath == "/v1/chat/completions"
            ? Reply(HttpStatusCode.NotFound, "")
            : Reply(HttpStatusCode.OK, events, "text/event-stream"));
        var client = new OpenAiTranslationClient(new HttpClient(handler));
        var deltas = new List<string>();

        var result = await client.TranslateStreamingAsync(
            Endpoint with { BaseUrl = "https://api.test" }, new TranslationRequest("Hello", "Chinese"), deltas.Add);

        Assert.Equal("你好", result);
        Assert.Equal(["你", "好"], deltas);
        // The two requests are the /v1 attempt and then the root path; the retry keeps the
        // Authorization header and stream set to true.
        Assert.Equal(2, handler.Requests.Count);
        var (request, body) = handler.Requests[1];
        Assert.Equal("https://api.test/chat/completions", request.RequestUri!.AbsoluteUri);
        Assert.Equal("Bearer sk-test", request.Headers.Authorization!.ToString());
        Assert.True(JsonDocument.Parse(body).RootElement.GetProperty("stream").GetBoolean());
    }

    [Fact]
    public async Task Streaming_reads_a_plain_json_reply_from_a_server_that_ignores_stream()
    {
        // The server answers with one JSON object although streaming was requested.
        var (client, _) = Create("""
            {
              "choices": [ { "message": { "content": "你好" } } ]
            }
            """);
        var deltas = new List<string>();

        Assert.Equal("你好", await client.TranslateStreamingAsync(Endpoint, new TranslationRequest("Hello", "zh"), deltas.Add));
        // No deltas come out of a plain JSON reply; only the returned text carries the
        // translation.
        Assert.Empty(deltas);
    }

    /// <summary>
    /// An error event is quoted with the key replaced, and a cut-off event or a stream with only
    /// [DONE] gives BadResponse. HTTP 403 gives Unauthorized and 429 gives RateLimited.
    /// </summary>
    [Theory]
    [InlineData(200, "data: {\"error\":{\"message\":\"quota gone for sk-test\"}}\n\n", TranslationFailureKind.BadResponse)]
    [InlineData(200, "data: {\"choices\":[{\"delta\":{\"content\":\"你\"\n\n", TranslationFailureKind.BadResponse)]
    [InlineData(200, "data: [DONE]\n\n", TranslationFailureKind.BadResponse)]
    [InlineData(403, "{\"error\":{\"message\":\"key sk-test blocked\"}}", TranslationFailureKind.Unauthorized)]
    [InlineData(429, "", TranslationFailureKind.RateLimited)]
    public async Task Streaming_errors_map_to_failure_kinds_with_the_key_redacted(int status, string body, TranslationFailureKind kind)
    {
        var client = new OpenAiTranslationClient(new HttpClient(
            new FakeHttpMessageHandler(_ => Reply((HttpStatusCode)status, body, "text/event-stream"))));

        var error = await Assert.ThrowsAsync<TranslationException>(
            () => client.TranslateStreamingAsync(Endpoint, new TranslationRequest("Hello", "zh"), _ => { }));

        Assert.Equal(kind, error.FailureKind);
        Assert.DoesNotContain("sk-test", error.Message);
        Assert.Equal(body.Contains("sk-test"), error.Message.Contains("<redacted>"));
    }

    [Fact]
    public async Task A_timed_out_request_reports_Timeout_in_both_paths()
    {
        // The handler throws TaskCanceledException, the exception HttpClient raises when its
        // timeout runs out.
        var client = new OpenAiTranslationClient(new HttpClient(
            new FakeHttpMessageHandler(_ => throw new TaskCanceledException("timed out"))));

        // Both paths must wrap the cancellation in a TranslationException rather than let it
        // escape.
        var plain = await Assert.ThrowsAsync<TranslationException>(() => client.TranslateAsync(Endpoint, "Hello", "zh"));
        var streaming = await Assert.ThrowsAsync<TranslationException>(
            () => client.TranslateStreamingAsync(Endpoint, new TranslationRequest("Hello", "zh"), _ => { }));

        Assert.Equal(TranslationFailureKind.Timeout, plain.FailureKind);
        Assert.Equal(TranslationFailureKind.Timeout, streaming.FailureKind);
    }
}
