/*
 * Tests the customer service against a fresh TestDatabase per test: saving and reloading a
 * customer with fiscal and shipping addresses, paging with filter and search, the change events
 * raised by save and delete, and the two validators. Customers are built as models with
 * NewCustomer and turned into entities with GetEntity before SaveAsync. Reads go through
 * FindByIdAsync with the Includes paths, so addresses and their countries come back loaded. The
 * database is created in a field initializer and disposed through IDisposable, so no rows carry
 * over between tests.
 */
using Microsoft.EntityFrameworkCore;
using Shared.Common.Models;
using Shared.Common.Validators;
using Shared.Data;
using Shared.Data.Entities;
using Shared.Data.Enums;
using Shared.Data.Filters;
using Shared.Events;
using Shared.Events.Interfaces;
using Shared.Interfaces;

namespace Shared.Tests;

public class CustomerTests : IDisposable
{
    /// <summary>
    /// Navigation paths for FindByIdAsync; without the nested "CustomerAddresses.Country" path, the
    /// per-address country assertions would find no country.
    /// </summary>
    private static readonly string[] Includes = ["Country", "CustomerAddresses", "CustomerAddresses.Country"];

    /// <summary>
    /// xUnit builds a new instance of the class for each test, so each test gets its own database.
    /// Countries are already present, since the first test reads PT from it without adding one.
    /// </summary>
    private readonly TestDatabase _db = new();
    private readonly ICustomerService _service;

    public CustomerTests() => _service = _db.Get<ICustomerService>();

    public void Dispose() => _db.Dispose();

    /// <summary>
    /// Every shipping address gets the customer's own country. Because country and active come
    /// before the params array, a caller has to pass both by position to add addresses. With no
    /// addresses the model's list stays empty.
    /// </summary>
    private static CustomerModel NewCustomer(string code, string name, Country? country = null, bool active = true, params string[] shippingAddresses)
    {
        var model = new CustomerModel(new Customer { Code = code, Name = name, Country = country, Active = active });
        foreach (var address in shippingAddresses)
            model.CustomerAddresses.Add(new CustomerAddressModel(new CustomerAddress { CustomerAddressTypeCode = CustomerAddressTypeCode.ShippingAddress, Address = address, Country = country }));
        return model;
    }

    /// <summary>
    /// Wraps the re-read entity in a new model. The null-forgiving operator assumes the id exists,
    /// so a missing customer is not reported by an assertion here.
    /// </summary>
    private async Task<CustomerModel> ReloadAsync(Guid id) => new((await _service.FindByIdAsync(id, Includes))!);

    [Fact]
    public async Task Customer_is_saved_with_its_addresses_reloaded_and_an_address_removed()
    {
        // First throws if the database has no country with ISO code PT.
        var pt = (await _db.Get<ICountryService>().GetAllAsync()).First(c => c.Iso2 == "PT");
        var model = NewCustomer("C001", "Ovos do Campo", pt, true, "Armazém 1", "Armazém 2");
        model.FiscalAddress.Address = "Rua das Galinhas 12";
        // The id is taken from the entity that SaveAsync returns, not from the model, which never
        // had one.
        var id = (await _service.SaveAsync(model.GetEntity())).Id!.Value;

        var reloaded = await ReloadAsync(id);
        Assert.Equal("Rua das Galinhas 12", reloaded.FiscalAddress.Address);
        Assert.Equal("PT", reloaded.FiscalAddress.Country?.Iso2);
        // Order() makes the check independent of the order in which the addresses come back.
        Assert.Equal(["Armazém 1", "Armazém 2"], reloaded.CustomerAddresses.Select(a => a.Address).Order());
        Assert.All(reloaded.CustomerAddresses, a => Assert.Equal("PT", a.Country?.Iso2));

        // Both the removal of one shipping address and the change to the fiscal city must show up
        // in IsChanged before the save.
        reloaded.CustomerAddresses.Remove(reloaded.CustomerAddresses.First(a => a.Address == "Armazém 1"));
        reloaded.FiscalAddress.City = "Caldas da Rainha";
        Assert.True(reloaded.IsChanged);
        await _service.SaveAsync(reloaded.GetEntity());

        var saved = (await _service.FindByIdAsync(id, Includes))!;
        // The stored entity still holds two address rows, but the model lists a single shipping
        // address, so one stored row is kept outside CustomerAddresses. The city read back through
        // FiscalAddress shows where that row goes.
        Assert.Equal(2, saved.CustomerAddresses!.Count);
        var again = new CustomerModel(saved);
        Assert.Equal("Caldas da Rainha", again.FiscalAddress.City);
        Assert.Equal("Armazém 2", Assert.Single(again.CustomerAddresses).Address);
    }

    [Fact]
    public async Task Paging_clamps_pages_and_applies_the_filter_and_the_search()
    {
        foreach (var (code, name, active) in new[] { ("C1", "Ana", true), ("C2", "Bruno", false), ("C3", "Carla", true), ("C4", "Dora", true), ("C5", "Anabela", true) })
            await _service.SaveAsync(NewCustomer(code, name, null, active).GetEntity());

        // Cuts each page of size 2 down to (current page, total pages, comma-joined codes), so
        // that one tuple states each expectation.
        async Task<(int Page, int Pages, string Codes)> Page(int page, string search = "", CustomerFilter? filter = null)
        {
            var result = await _service.GetPaginatedAsync(page, 2, search, filter, []);
            return (result.CurrentPage, result.TotalPages, string.Join(",", result.Items.Select(c => c.Code)));
        }

        // Five customers at 2 per page make 3 pages, and results come back in code order.
        Assert.Equal((1, 3, "C1,C2"), await Page(1));
        // Out-of-range pages are clamped. Page -1 and page 9 both give the last page (3, holding
        // only C5), and page 0 gives page 1.
        Assert.Equal((3, 3, "C5"), await Page(-1));
        Assert.Equal((3, 3, "C5"), await Page(9));
        Assert.Equal((1, 3, "C1,C2"), await Page(0));
        // The Active filter drops C2, which leaves four customers in 2 pages, and page 2 holds C4
        // and C5.
        Assert.Equal((2, 2, "C4,C5"), await Page(2, filter: new CustomerFilter { Active = true }));
        // The lowercase search matches the capitalised names of C1 and C5, so the search ignores
        // case. A search with no match still reports page 1 of 1 with no items.
        Assert.Equal((1, 1, "C1,C5"), await Page(1, "ana"));
        Assert.Equal((1, 1, ""), await Page(1, "zzz"));
    }

    [Fact]
    public async Task Save_and_delete_publish_the_change_and_delete_removes_the_addresses()
    {
        var events = new List<Customer>();
        // The single-entity and multi-entity change events both feed one list, so the assertion
        // below counts them together.
        _db.Get<IEntityEventStore>().RegisterHandler<EntityChangedEvent<Customer>>(e => events.Add(e.Entity));
        _db.Get<IEntityEventStore>().RegisterHandler<EntitiesChangedEvent<Customer>>(e => events.Add(e.Entity));

        var saved = await _service.SaveAsync(NewCustomer("C001", "Ovos", null, true, "Armazém").GetEntity());
        await _service.DeleteAsync(saved);

        // The save and the delete together must raise four events, and each carries an entity
        // equal to the saved customer.
        Assert.Equal([saved, saved, saved, saved], events);
        Assert.Null(await _service.FindByIdAsync(saved.Id!.Value));
        // A context taken straight from the factory checks the table itself: deleting the customer
        // must also delete its address rows.
        using var context = _db.Get<IDbContextFactory<BackofficeDbContext>>().CreateDbContext();
        Assert.Empty(context.Set<CustomerAddress>());
    }

    /// <summary>
    /// A code of only whitespace counts as missing, and so does an empty name.
    /// </summary>
    [Theory]
    [InlineData("C1", "Ovos", true)]
    [InlineData(" ", "Ovos", false)]
    [InlineData("C1", "", false)]
    public void Customer_needs_code_and_name(string code, string name, bool valid)
        => Assert.Equal(valid, new CustomerValidator().Validate(new Customer { Code = code, Name = name }).IsValid);

    /// <summary>
    /// An address of only whitespace is rejected in the same way.
    /// </summary>
    [Theory]
    [InlineData("Rua A", true)]
    [InlineData(" ", false)]
    public void Shipping_address_needs_an_address(string? address, bool valid)
        => Assert.Equal(valid, new CustomerAddressValidator().Validate(new CustomerAddress { Address = address }).IsValid);
}
