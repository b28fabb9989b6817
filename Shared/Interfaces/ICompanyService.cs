using Shared.Data.Entities;

namespace Shared.Interfaces;

public interface ICompanyService : IEntityService<Company>
{
    /// <summary>The company record with its country, or a new unsaved one when there is none yet.</summary>
    Task<Company> GetAsync();

    /// <summary>Saves the company record, creating it when there is none.</summary>
    Task UpdateAsync(Company company);
}
