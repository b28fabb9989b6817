using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Shared.Data.Entities;

namespace Shared.Data.Configurations;

/// <summary>One report of each type the print dialogs list; the placeholders are the fields of its print DTO.</summary>
public class ReportFileConfiguration : IEntityTypeConfiguration<ReportFile>
{
    public void Configure(EntityTypeBuilder<ReportFile> builder) => builder.HasData(
        new ReportFile
        {
            Id = new("00000015-0000-0000-0000-000000000001"), Name = "Documento", ReportTypeId = "documents",
            Content = """
                {DocumentType} {Barcode}
                Data: {Date}
                Cliente: {CustomerName}   NIF: {CustomerVatNumber}
                Entrega: {DeliveryAddress}
                Transportadora: {CarrierName}

                {Lines}
                """
        },
        new ReportFile
        {
            Id = new("00000015-0000-0000-0000-000000000002"), Name = "Etiqueta de palete", ReportTypeId = "palletlabels",
            Content = """
                Palete: {HandlingUnitIdentifier}
                Documento: {DocumentBarcode}   Data: {DocumentDate}
                Cliente: {CustomerName}

                {Lines}

                Quantidade total: {Quantity}
                """
        });
}
