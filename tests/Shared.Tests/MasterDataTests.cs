/*
 * Tests the carrier, driver, employee and company services: saving and reading back with
 * navigation includes, walking records by code, paging with search and sort, and the messages the
 * validators return. AssertNavigatesByCode is generic over IEntityService<T>, and each entity's
 * save test runs it first, so those tests also save three extra records. Company is read as a
 * single record through GetAsync.
 */
using Shared.Common.Models;
using Shared.Common.Validators;
using Shared.Data.Common;
using Shared.Data.Entities;
using Shared.Events;
using Shared.Events.Interfaces;
using Shared.Interfaces;

namespace Shared.Tests;

public class MasterDataTests : IDisposable
{
    private readonly TestDatabase _db = new();

    public void Dispose() => _db.Dispose();

    /// <summary>
    /// Single requires exactly one country with the given code in the database.
    /// </summary>
    private async Task<Country> CountryAsync(string iso2) => (await _db.Get<ICountryService>().GetAllAsync()).Single(c => c.Iso2 == iso2);

    /// <summary>Saves records with the codes given in this order, then walks them as the detail screens do: first, next, previous, last, and by code.</summary>
    private static async Task AssertNavigatesByCode<T>(IEntityService<T> service, Func<string, T> create) where T : class, IEntity
    {
        // B, C, A are saved in that order, so the first-to-last walk below proves ordering by code
        // rather than by insertion.
        var b = await service.SaveAsync(create("B"));
        var c = await service.SaveAsync(create("C"));
        var a = await service.SaveAsync(create("A"));

        Assert.Equal(a.Id, (await service.GetFirstAsync())!.Id);
        Assert.Equal(b.Id, (await service.GetNextAsync(a.Id!.Value))!.Id);
        Assert.Equal(b.Id, (await service.GetPreviousAsync(c.Id!.Value))!.Id);
        Assert.Null(await service.GetNextAsync(c.Id!.Value));
        Assert.Equal(c.Id, (await service.GetLastAsync())!.Id);
        Assert.Equal(b.Id, (await service.FindByCodeAsync("B"))!.Id);
        Assert.Null(await service.FindByCodeAsync("Z"));
    }

    [Fact]
    public async Task Carrier_is_saved_with_its_countries_and_read_back()
    {
        var service = _db.Get<ICarrierService>();
        await AssertNavigatesByCode(service, code => new Carrier { Code = code, Name = code });
        // Two different countries let the read-back tell Country apart from AddressCountry.
        var model = new CarrierModel(new Carrier { Active = true })
        {
            Code = "T1", Name = "Transportes Lda", VatNumber = "500000000", CarrierTypeCode = "thirdparty",
            Country = await CountryAsync("PT"), AddressCountry = await CountryAsync("ES")
        };

        var saved = await service.SaveAsync(model.GetEntity());
        var read = await service.FindByIdAsync(saved.Id!.Value, nameof(Carrier.AddressCountry), nameof(Carrier.Country));

        Assert.Equal(("T1", "thirdparty", "PT", "ES"), (read!.Code, read.CarrierTypeCode, read.Country!.Iso2, read.AddressCountry!.Iso2));
    }

    [Fact]
    public async Task Driver_is_saved_with_its_employee_and_vehicle_and_read_back()
    {
        var employee = await _db.Get<IEmployeeService>().SaveAsync(new Employee { Code = "F1", Name = "Ana" });
        var vehicle = await _db.Get<IVehicleService>().SaveAsync(new Vehicle { Code = "V1", Name = "Camião" });
        var service = _db.Get<IDriverService>();
        await AssertNavigatesByCode(service, code => new Driver { Code = code, Name = code });

        var saved = await service.SaveAsync(new DriverModel { Code = "M1", Name = "Ana", Active = true, Employee = employee, Vehicle = vehicle }.GetEntity());
        var read = await service.FindByIdAsync(saved.Id!.Value, [nameof(Driver.Employee), nameof(Driver.Vehicle)]);

        Assert.Equal(("M1", true, "F1", "V1"), (read!.Code, read.Active, read.Employee!.Code, read.Vehicle!.Code));
    }

    [Fact]
    public async Task Employee_is_saved_with_its_user_and_read_back()
    {
        var user = await _db.Get<IUserService>().SaveAsync(new User { Code = "ana", Name = "Ana" });
        var service = _db.Get<IEmployeeService>();
        await AssertNavigatesByCode(service, code => new Employee { Code = code, Name = code });

        var saved = await service.SaveAsync(new EmployeeModel { Code = "F1", Name = "Ana", IsActive = true, User = user }.GetEntity());
        var read = await service.FindByIdAsync(saved.Id!.Value, [nameof(Employee.User)]);

        Assert.Equal(("F1", true, "ana"), (read!.Code, read.IsActive, read.User!.Code));
    }

    [Fact]
    public async Task Company_is_created_on_the_first_update_and_updated_after()
    {
        var service = _db.Get<ICompanyService>();
        var company = await service.GetAsync();
        // Before the first update, GetAsync returns a company with no Id rather than null.
        Assert.Null(company.Id);

        await service.UpdateAsync(new CompanyModel(company) { Name = "Ovos Lda", Country = await CountryAsync("PT") }.GetEntity());
        var created = await service.GetAsync();
        Assert.Equal(("Ovos Lda", "PT"), (created.Name, created.Country!.Iso2));

        await service.UpdateAsync(new CompanyModel(created) { Name = "Ovos SA" }.GetEntity());
        // The second update changes the existing record in place: it keeps the same Id and adds no
        // second row.
        Assert.Equal(created.Id, Assert.Single(await service.GetAllAsync()).Id);
        Assert.Equal("Ovos SA", (await service.GetAsync()).Name);
    }

    [Fact]
    public async Task Carriers_are_paged_searched_and_sorted()
    {
        var service = _db.Get<ICarrierService>();
        var pt = await CountryAsync("PT");
        foreach (var (code, name) in new[] { ("C1", "Beta"), ("C2", "Alfa"), ("C3", "Gama"), ("X1", "Delta") })
            await service.SaveAsync(new Carrier { Code = code, Name = name, Country = pt });
        // Sorting by name is requested instead of by code: Alfa, Beta, Delta, Gama.
        List<OrderCriterion<Carrier>> byName = [new(c => c.Name, SortDirection.Ascending)];

        // Four carriers at 3 per page make 2 pages. Country is included so its name can be read
        // from the first item.
        var first = await service.GetPaginatedAsync(1, 3, "", byName, [nameof(Carrier.Country)]);
        Assert.Equal(["Alfa", "Beta", "Delta"], first.Items.Select(c => c.Name));
        Assert.Equal((1, 2, "Portugal"), (first.CurrentPage, first.TotalPages, first.Items[0].Country!.Name));

        // Page -1 is taken as the last page, which holds only Gama.
        var last = await service.GetPaginatedAsync(-1, 3, "", byName);
        Assert.Equal((2, "Gama"), (last.CurrentPage, Assert.Single(last.Items).Name));

        // The search "c" matches the three codes starting with C but not X1 or Delta, so it
        // ignores case. The results are then sorted by code descending.
        var searched = await service.GetPaginatedAsync(1, 3, "c", [new(c => c.Code, SortDirection.Descending)]);
        Assert.Equal(["C3", "C2", "C1"], searched.Items.Select(c => c.Code));
    }

    /// <summary>
    /// Each validator reports its first error as Reason and gives null when the record is valid.
    /// Whitespace and empty strings both count as missing.
    /// </summary>
    [Theory]
    [InlineData("T1", "Transportes", null)]
    [InlineData(" ", "Transportes", "O código é obrigatório.")]
    [InlineData("T1", "", "O nome é obrigatório.")]
    public void Carrier_needs_code_and_name(string code, string name, string? reason)
        => Assert.Equal(reason, new CarrierValidator().Validate(new Carrier { Code = code, Name = name }).Reason);

    [Theory]
    [InlineData("M1", "Ana", null)]
    [InlineData("", "Ana", "O código é obrigatório.")]
    [InlineData("M1", " ", "O nome é obrigatório.")]
    public void Driver_needs_code_and_name(string code, string name, string? reason)
        => Assert.Equal(reason, new DriverValidator().Validate(new Driver { Code = code, Name = name }).Reason);

    [Theory]
    [InlineData("F1", "Ana", null)]
    [InlineData("", "Ana", "O código é obrigatório.")]
    [InlineData("F1", "", "O nome é obrigatório.")]
    public void Employee_needs_code_and_name(string code, string name, string? reason)
        => Assert.Equal(reason, new EmployeeValidator().Validate(new Employee { Code = code, Name = name }).Reason);

    [Theory]
    [InlineData("Ovos Lda", null)]
    [InlineData(" ", "O nome é obrigatório.")]
    public void Company_needs_a_name(string name, string? reason)
        => Assert.Equal(reason, new CompanyValidator().Validate(new Company { Name = name }).Reason);
}
