/*
 * Runs the VAT check client against a local VatRecordServer that answers from vat-records.json,
 * then once more after the server is gone. FreeAddress finds a port by binding port 0 and
 * releasing it. Client builds a VIESService aimed at that address through the Vies:Address
 * setting.
 */
using System.Net;
using System.Net.Sockets;
using Backoffice.Services;
using Microsoft.Extensions.Configuration;
using ViesServer;

namespace Shared.Tests;

public class ViesTests
{
    private static string FreeAddress()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return $"http://localhost:{port}/";
    }

    private static VIESService Client(string address)
        => new(new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?> { ["Vies:Address"] = address }).Build());

    [Fact]
    public async Task Vat_check_answers_known_unknown_withheld_and_unreachable()
    {
        var address = FreeAddress();
        // The server is disposed when the using block ends, so the last call goes to an address
        // where nothing answers.
        using (new VatRecordServer(address, Path.Combine(AppContext.BaseDirectory, "vat-records.json")))
        {
            var known = await Client(address).TryCheckVatAsync("PT", "500000000", 5);
            Assert.Equal("OVOS DO CAMPO LDA", known!.Name);
            Assert.Equal("RUA DAS GALINHAS 12", known.Address);
            Assert.Equal("2500-100", known.PostalCode);
            Assert.Equal("CALDAS DA RAINHA", known.City);

            var unknown = await Client(address).TryCheckVatAsync("PT", "999999990", 5);
            // An unknown number still gets an answer, with the name "---".
            Assert.Equal("---", unknown!.Name);

            var withheld = await Client(address).TryCheckVatAsync("GR", "094000000", 5);
            Assert.Equal(("", ""), (withheld!.Name, withheld.Address));
        }

        // With no server, the check returns null instead of throwing.
        Assert.Null(await Client(address).TryCheckVatAsync("PT", "500000000", 2));
    }
}
