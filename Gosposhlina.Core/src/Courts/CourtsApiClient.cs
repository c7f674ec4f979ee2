using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;

namespace Gosposhlina.Core.Courts;

/// <summary>
/// Client of the courts API: the court types and a search of courts with their payment details.
/// The address is the setting GOSPOSHLINA_COURTS_API_URL (by default the stand-in server on this
/// machine). Every call sends the token the delegate returns at that moment as a bearer token, and
/// a refused or failed call throws with a message for the screen.
/// </summary>
public sealed class CourtsApiClient
{
    private readonly Func<string> _token;
    private readonly HttpClient _http;

    public CourtsApiClient(Func<string> token)
    {
        _token = token;
        var url = Environment.GetEnvironmentVariable("GOSPOSHLINA_COURTS_API_URL");
        _http = new HttpClient { BaseAddress = new Uri(string.IsNullOrWhiteSpace(url) ? "http://localhost:5080/" : url) };
    }

    public async Task<IReadOnlyList<CourtTypeInfo>> GetCourtTypesAsync(CancellationToken cancellationToken = default) =>
        await SendAsync<List<CourtTypeInfo>>(new HttpRequestMessage(HttpMethod.Get, "api/court-types"), cancellationToken).ConfigureAwait(false);

    public Task<CourtSearchResponse> SearchAsync(CourtSearchRequest request, CancellationToken cancellationToken = default) =>
        SendAsync<CourtSearchResponse>(new HttpRequestMessage(HttpMethod.Post, "api/courts/search") { Content = JsonContent.Create(request) }, cancellationToken);

    private async Task<T> SendAsync<T>(HttpRequestMessage message, CancellationToken cancellationToken)
    {
        message.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _token());
        HttpResponseMessage response;
        try
        {
            response = await _http.SendAsync(message, cancellationToken).ConfigureAwait(false);
        }
        catch (HttpRequestException ex)
        {
            throw new HttpRequestException($"Сервис судов недоступен ({_http.BaseAddress}): {ex.Message}", ex);
        }

        using (response)
        {
            if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
                throw new HttpRequestException("Токен API судов не принят. Проверьте токен в Настройках.", null, response.StatusCode);
            if (!response.IsSuccessStatusCode)
                throw new HttpRequestException($"Сервис судов ответил ошибкой {(int)response.StatusCode}.", null, response.StatusCode);
            return await response.Content.ReadFromJsonAsync<T>(cancellationToken).ConfigureAwait(false)
                ?? throw new HttpRequestException("Сервис судов вернул пустой ответ.");
        }
    }
}
