// Stand-in for the EU VIES VAT service (its REST "check-vat-number" call), answering from a JSON file of VAT records.
using System.Net;
using System.Text.Json;

namespace ViesServer;

public sealed class VatRecordServer : IDisposable
{
    private record VatRecord(string CountryCode, string VatNumber, string Name, string Address);

    private record CheckVatRequest(string CountryCode, string VatNumber);

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private readonly HttpListener _listener = new();
    private readonly List<VatRecord> _records;

    /// <summary>Listens on the prefix (e.g. "http://localhost:5080/") and answers from the records file.</summary>
    public VatRecordServer(string prefix, string recordsPath)
    {
        _records = JsonSerializer.Deserialize<List<VatRecord>>(File.ReadAllText(recordsPath), Json)!;
        _listener.Prefixes.Add(prefix);
        _listener.Start();
        _ = Task.Run(ServeAsync);
    }

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await _listener.GetContextAsync();
            }
            catch (Exception) when (!_listener.IsListening)
            {
                return;
            }

            using var response = context.Response;
            if (context.Request.HttpMethod != "POST" || !context.Request.Url!.AbsolutePath.EndsWith("/check-vat-number"))
            {
                response.StatusCode = 404;
                continue;
            }

            var request = await JsonSerializer.DeserializeAsync<CheckVatRequest>(context.Request.InputStream, Json);
            var record = _records.FirstOrDefault(r => r.CountryCode == request?.CountryCode && r.VatNumber == request?.VatNumber);
            response.ContentType = "application/json";
            // This stub answers with only the country code, number, validity, name and address,
            // whereas the VIES reply also carries fields such as the request date.
            await JsonSerializer.SerializeAsync(response.OutputStream, new
            {
                countryCode = request?.CountryCode,
                vatNumber = request?.VatNumber,
                valid = record != null,
                name = record?.Name ?? "---",
                address = record?.Address ?? "---"
            }, Json);
        }
    }

    public void Dispose() => _listener.Close();
}
