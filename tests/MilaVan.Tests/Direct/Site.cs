using System.Net;

namespace MilaVan.Tests.Direct;

/// <summary>Stands in for belsarel.com: answers each request with the test's answer and keeps
/// what was asked.</summary>
sealed class Site(Func<HttpRequestMessage, HttpResponseMessage> answer) : HttpMessageHandler
{
    public List<(Uri Address, string? Body)> Requests { get; } = new();

    public static HttpResponseMessage Answer(string body, HttpStatusCode status = HttpStatusCode.OK) =>
        new(status) { Content = new StringContent(body) };

    public HttpClient Client() => new(this);

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancel)
    {
        Requests.Add((request.RequestUri!, request.Content is null ? null : await request.Content.ReadAsStringAsync(cancel)));
        return answer(request);
    }
}
