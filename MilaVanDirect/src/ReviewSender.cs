using System;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading;
using System.Threading.Tasks;

namespace MilaVan.Direct;

/// <summary>
/// Posts a review to its page on belsarel.com.
/// </summary>
public sealed class ReviewSender
{
    HttpClient _http;

    public ReviewSender(HttpClient http)
    {
        _http = http;
    }

    public static HttpClient CreateClient() => new() { Timeout = TimeSpan.FromSeconds(30) };

    /// <summary>True when the site took the review; false when it refused it or could not be
    /// reached.</summary>
    public async Task<bool> SendAsync(string page, string install, ReviewDraft review, CancellationToken cancel)
    {
        try
        {
            using HttpResponseMessage response = await _http.PostAsJsonAsync(new Uri($"https://belsarel.com/{Uri.EscapeDataString(page)}/review"),
                new { install, rating = review.Rating, name = review.Name.Trim(), text = review.Text.Trim() }, cancel).ConfigureAwait(false);
            return response.IsSuccessStatusCode;
        }
        catch (Exception ex) when (ex is HttpRequestException || ex is TaskCanceledException && !cancel.IsCancellationRequested)
        {
            return false;
        }
    }
}
