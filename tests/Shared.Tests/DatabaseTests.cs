using Shared.Interfaces;

namespace Shared.Tests;

public class DatabaseTests : IDisposable
{
    private readonly TestDatabase _db = new();

    public void Dispose() => _db.Dispose();

    [Fact]
    public async Task Database_is_created_with_its_reference_data()
    {
        var countries = await _db.Get<ICountryService>().GetAllAsync();

        Assert.Contains(countries, c => c.Iso2 == "PT" && c.Name == "Portugal");
    }
}
