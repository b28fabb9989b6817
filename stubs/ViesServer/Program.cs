// Stand-in for the EU VIES VAT service: dotnet run --project stubs/ViesServer [prefix], then point the setting Vies:Address at it.
using ViesServer;

var prefix = args.Length > 0 ? args[0] : "http://localhost:5080/";
using var server = new VatRecordServer(prefix, Path.Combine(AppContext.BaseDirectory, "vat-records.json"));
Console.WriteLine($"VIES stand-in listening on {prefix}; Ctrl+C to stop.");
await Task.Delay(Timeout.Infinite);
