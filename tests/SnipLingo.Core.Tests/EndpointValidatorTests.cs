/*
 * Tests EndpointValidator, which turns a typed base address into an absolute http or https Uri and
 * rejects anything else. ValidateAndNormalize throws ArgumentException for the baseUrl parameter.
 * TryValidate returns the same Uri, or the same error text, without throwing.
 */
using SnipLingo.Core.Translation;

namespace SnipLingo.Tests;

public sealed class EndpointValidatorTests
{
    /// <summary>
    /// Normalization trims whitespace, lower-cases scheme and host, drops query and fragment, and
    /// adds a trailing slash. The slash matters: chat/completions resolved against .../v1 would
    /// replace v1, while against .../v1/ it is appended.
    /// </summary>
    [Theory]
    [InlineData("https://api.openai.com/v1", "https://api.openai.com/v1/")]
    [InlineData("  http://localhost:11434/v1/ \n", "http://localhost:11434/v1/")]
    [InlineData("HTTPS://Example.com", "https://example.com/")]
    [InlineData("https://example.com/api/v1?key=1#top", "https://example.com/api/v1/")]
    [InlineData("https://example.com:8443/my%20proxy", "https://example.com:8443/my%20proxy/")]
    public void Normalizes_base_address_so_endpoints_append_to_its_path(string input, string expected)
    {
        var normalized = EndpointValidator.ValidateAndNormalize(input);

        Assert.Equal(expected, normalized.AbsoluteUri);
        Assert.Equal(expected + "chat/completions", new Uri(normalized, "chat/completions").AbsoluteUri);
        Assert.True(EndpointValidator.TryValidate(input, out var tried, out var error));
        Assert.Equal(normalized, tried);
        Assert.Null(error);
    }

    [Theory]
    [InlineData(null, "接口地址不能为空。")]
    [InlineData("", "接口地址不能为空。")]
    [InlineData("   ", "接口地址不能为空。")]
    [InlineData("api.openai.com/v1", "接口地址必须是以 http:// 或 https:// 开头的完整网址。")]
    [InlineData("/v1", "接口地址必须是以 http:// 或 https:// 开头的完整网址。")]
    [InlineData("ftp://example.com/v1", "接口地址必须是以 http:// 或 https:// 开头的完整网址。")]
    [InlineData("file:///etc/passwd", "接口地址必须是以 http:// 或 https:// 开头的完整网址。")]
    public void Rejects_blank_relative_and_non_http_addresses(string? input, string message)
    {
        Assert.False(EndpointValidator.TryValidate(input!, out var normalized, out var error));
        Assert.Null(normalized);
        Assert.Equal(message, error);

        var exception = Assert.Throws<ArgumentException>(() => EndpointValidator.ValidateAndNormalize(input!));
        Assert.Equal("baseUrl", exception.ParamName);
        // StartsWith is used because ArgumentException appends the parameter name to its message.
        Assert.StartsWith(message, exception.Message);
    }
}
