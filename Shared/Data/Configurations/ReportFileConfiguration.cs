using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Shared.Data.Entities;

namespace Shared.Data.Configurations;

/// <summary>
/// One report of each type the print dialogs list, and beside it its internal (built-in, read-only) template to view and duplicate;
/// the placeholders are the fields of its print DTO.
/// </summary>
public class ReportFileConfiguration : IEntityTypeConfiguration<ReportFile>
{
    private const string DocumentTemplate = """
        {DocumentType} {Barcode}
        Data: {Date}
        Cliente: {CustomerName}   NIF: {CustomerVatNumber}
        Entrega: {DeliveryAddress}
        Transportadora: {CarrierName}

        {Lines}
        """;

    private const string PalletLabelTemplate = """
        Palete: {HandlingUnitIdentifier}
        Documento: {DocumentBarcode}   Data: {DocumentDate}
        Cliente: {CustomerName}

        {Lines}

        Quantidade total: {Quantity}
        """;

    public void Configure(EntityTypeBuilder<ReportFile> builder) => builder.HasData(
        new ReportFile { Id = new("00000015-0000-0000-0000-000000000001"), Name = "Documento", ReportTypeId = "documents", Content = DocumentTemplate },
        new ReportFile { Id = new("00000015-0000-0000-0000-000000000002"), Name = "Etiqueta de palete", ReportTypeId = "palletlabels", Content = PalletLabelTemplate },
        new ReportFile { Id = new("00000015-0000-0000-0000-000000000003"), Name = "_Documento", ReportTypeId = "documents", IsInternal = true, Content = DocumentTemplate },
        new ReportFile { Id = new("00000015-0000-0000-0000-000000000004"), Name = "_Etiqueta de palete", ReportTypeId = "palletlabels", IsInternal = true, Content = PalletLabelTemplate });
}
