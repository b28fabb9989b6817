/*
 * Seeds countries from the list below, with fixed ids built from each entry's position.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Shared.Data.Entities;

namespace Shared.Data.Configurations;

public class CountryConfiguration : IEntityTypeConfiguration<Country>
{
    /// <summary>
    /// Entries must be a two-letter code, a space, then the name, since Configure cuts each one at
    /// fixed positions.
    /// </summary>
    private static readonly string[] Countries =
    [
        "PT Portugal", "DE Alemanha", "AT Áustria", "BE Bélgica", "BG Bulgária", "CY Chipre", "HR Croácia", "DK Dinamarca", "SK Eslováquia",
        "SI Eslovénia", "ES Espanha", "EE Estónia", "FI Finlândia", "FR França", "GR Grécia", "HU Hungria", "IE Irlanda", "IT Itália",
        "LV Letónia", "LT Lituânia", "LU Luxemburgo", "MT Malta", "NL Países Baixos", "PL Polónia", "CZ Chéquia", "RO Roménia", "SE Suécia",
    ];

    /// <summary>
    /// "PT Portugal" at index 0 gives an id ending 000000000001, Iso2 "PT" and Name "Portugal";
    /// reordering the list changes seeded ids.
    /// </summary>
    public void Configure(EntityTypeBuilder<Country> builder) =>
        builder.HasData(Countries.Select((c, i) => new Country { Id = new($"00000001-0000-0000-0000-{i + 1:D12}"), Iso2 = c[..2], Name = c[3..] }));
}
