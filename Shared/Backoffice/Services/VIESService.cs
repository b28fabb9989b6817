using System.Net.Http.Json;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Configuration;

namespace Backoffice.Services;

/// <summary>Client of the EU VIES VAT service (REST "check-vat-number"); its address comes from the setting Vies:Address.</summary>
public partial class VIESService(IConfiguration configuration)
{
    private readonly HttpClient _httpClient = new() { BaseAddress = new Uri(configuration["Vies:Address"]!), Timeout = TimeSpan.FromSeconds(10) };

    private record CheckVatRequest(string CountryCode, string VatNumber);

    private record CheckVatResponse(bool Valid, string? VatNumber, string? Name, string? Address);

    /// <summary>
    /// The registered name and address of a VAT number; Name is "---" when the number is invalid, and empty when it is valid but its state does not share
    /// the data; null when the service cannot be reached in that many tries. VIES names Greece "EL".
    /// </summary>
    public async Task<ViesCheckResult?> TryCheckVatAsync(string countryIso2, string vatNumber, int retries)
    {
        for (var attempt = 0; attempt < retries; attempt++)
        {
            try
            {
                var httpResponse = await _httpClient.PostAsJsonAsync("check-vat-number", new CheckVatRequest(countryIso2 == "GR" ? "EL" : countryIso2, vatNumber));
                httpResponse.EnsureSuccessStatusCode();
                var response = (await httpResponse.Content.ReadFromJsonAsync<CheckVatResponse>())!;
                return response.Valid ? ToResult(vatNumber, response) : new ViesCheckResult { VatNumber = vatNumber, Name = "---" };
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or System.Text.Json.JsonException)
            {
            }
        }
        return null;
    }

    /// <summary>VIES gives the address as lines, the last one "postal code city".</summary>
    private static ViesCheckResult ToResult(string vatNumber, CheckVatResponse response)
    {
        var lines = (response.Address is null or "---" ? string.Empty : response.Address).Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        var last = lines.Length > 1 ? lines[^1] : string.Empty;
        var match = PostalCodeCity().Match(last);

        return new ViesCheckResult
        {
            VatNumber = response.VatNumber ?? vatNumber,
            Name = response.Name is null or "---" ? string.Empty : response.Name,
            Address = string.Join(" ", lines.Length > 1 ? lines[..^1] : lines),
            PostalCode = match.Success ? match.Groups[1].Value : string.Empty,
            City = match.Success ? match.Groups[2].Value : last
        };
    }

    [GeneratedRegex(@"^(\d{4}-\d{3}|\d{4,5})\s+(.*)$")]
    private static partial Regex PostalCodeCity();
}
