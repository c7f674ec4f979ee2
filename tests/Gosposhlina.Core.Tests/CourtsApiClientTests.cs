/*
 * Runs CourtsApiClient against the local courts API server, which the CourtsApiServer fixture
 * starts once for the class. The client gets its address from the GOSPOSHLINA_COURTS_API_URL
 * environment variable and its token from a delegate. The tests cover a name search, a type filter
 * with paging, a refused token, and an address nothing listens on.
 */
using Gosposhlina.Core.Courts;

namespace Gosposhlina.Core.Tests;

public class CourtsApiClientTests : IClassFixture<CourtsApiServer>
{
    private readonly CourtsApiServer _server;

    public CourtsApiClientTests(CourtsApiServer server) => _server = server;

    /// <summary>
    /// The variable is process-wide and another test points it at a dead port, so each client sets
    /// it again before it is built.
    /// </summary>
    private CourtsApiClient Client(Func<string> token)
    {
        Environment.SetEnvironmentVariable("GOSPOSHLINA_COURTS_API_URL", _server.Url);
        return new CourtsApiClient(token);
    }

    [Fact]
    public async Task Search_by_name_returns_the_matching_courts_with_payment_details()
    {
        var client = Client(() => CourtsApiServer.Token);

        var types = await client.GetCourtTypesAsync();
        Assert.Equal(["rs", "os", "as"], types.Select(t => t.Code));

        // The screen's request: 40 a page, a "contains" match on the name.
        var response = await client.SearchAsync(new CourtSearchRequest
        {
            Limit = 40,
            Name = new CourtStringMatch { Value = "РАЙОННЫЙ суд г", Match = "contains" },
        });
        // Total counts every match. The server compares names with OrdinalIgnoreCase, so the
        // mixed-case query still matches.
        Assert.Equal(5, response.Total);
        Assert.All(response.Items, c => Assert.Contains("районный суд г", c.Name, StringComparison.OrdinalIgnoreCase));
        var court = response.Items.Single(c => c.Code == "77RS0016");
        // The answer carries the whole court type, with its КБК, in place of the type code stored
        // with the court.
        Assert.Equal(("Районный суд", "18210803010011050110"), (court.TypeLabel, court.CourtType!.Kbk));
        Assert.Equal("7727406020", court.Inn);
        Assert.Equal(["Московский городской суд", "Второй кассационный суд общей юрисдикции"], court.Hierarchy.Select(h => h.Name));
    }

    [Fact]
    public async Task Type_filter_and_the_second_page_count_all_matches()
    {
        var client = Client(() => CourtsApiServer.Token);

        // Offset 3 with limit 3 over four arbitrazh courts leaves one item on the page, while
        // Total still reports all four.
        var page = await client.SearchAsync(new CourtSearchRequest { Limit = 3, Offset = 3, CourtType = "as" });

        Assert.Equal(4, page.Total);
        var last = Assert.Single(page.Items);
        Assert.Equal("Арбитражный суд Свердловской области", last.Name);
    }

    [Fact]
    public async Task A_wrong_token_is_refused_with_a_message_and_the_next_token_is_read_anew()
    {
        // The lambda reads the local variable on each request, so the same client succeeds once
        // token is reassigned after the refusal.
        var token = "wrong";
        var client = Client(() => token);

        var refused = await Assert.ThrowsAsync<HttpRequestException>(() => client.GetCourtTypesAsync());
        Assert.Contains("Токен API судов не принят", refused.Message);

        token = CourtsApiServer.Token;
        Assert.Equal(3, (await client.GetCourtTypesAsync()).Count);
    }

    [Fact]
    public async Task An_unreachable_server_gives_a_message_naming_the_address()
    {
        // Nothing listens on this port, so the connection fails and the client's message must name
        // the address.
        var url = CourtsApiServer.FreeLoopbackUrl();
        Environment.SetEnvironmentVariable("GOSPOSHLINA_COURTS_API_URL", url);

        var failure = await Assert.ThrowsAsync<HttpRequestException>(() => new CourtsApiClient(() => CourtsApiServer.Token).GetCourtTypesAsync());
        Assert.StartsWith($"Сервис судов недоступен ({url})", failure.Message);
    }
}
