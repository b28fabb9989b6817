/*
 * Seeds the ten document types with fixed ids, codes, Portuguese descriptions and operation types;
 * the array is public because the status-mapping seed walks it to build each type's status flow.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Shared.Data.Entities;
using static Shared.Data.ValueObjects.OperationType;

namespace Shared.Data.Configurations;

public class DocumentTypeConfiguration : IEntityTypeConfiguration<DocumentType>
{
    /// <summary>
    /// Position matters: the status-mapping seed puts each type's index into its mapping ids, so
    /// moving or inserting an entry changes those ids. EX and OP take ids from DocumentType
    /// constants ending 02 and 09, matching their places in the numbering.
    /// </summary>
    public static readonly DocumentType[] Types =
    [
        new() { Id = new("00000010-0000-0000-0000-000000000001"), Code = "EC", Description = "Encomenda de Cliente", OperationType = Outgoing },
        new() { Id = DocumentType.EXId, Code = "EX", Description = "Expedição", OperationType = Outgoing },
        new() { Id = new("00000010-0000-0000-0000-000000000003"), Code = "GT", Description = "Guia de Transporte", OperationType = Internal },
        new() { Id = new("00000010-0000-0000-0000-000000000004"), Code = "GR", Description = "Guia de Remessa", OperationType = Outgoing },
        new() { Id = new("00000010-0000-0000-0000-000000000005"), Code = "RF", Description = "Encomenda a Fornecedor", OperationType = Incoming },
        new() { Id = new("00000010-0000-0000-0000-000000000006"), Code = "RM", Description = "Receção de Mercadoria", OperationType = Incoming },
        new() { Id = new("00000010-0000-0000-0000-000000000007"), Code = "DF", Description = "Devolução a Fornecedor", OperationType = Outgoing },
        new() { Id = new("00000010-0000-0000-0000-000000000008"), Code = "MS", Description = "Movimento de Stock", OperationType = Internal },
        new() { Id = DocumentType.OPId, Code = "OP", Description = "Ordem de Produção", OperationType = ProductionIn },
        new() { Id = new("00000010-0000-0000-0000-000000000010"), Code = "SI", Description = "Entrada de Fornecedor", OperationType = Incoming },
    ];

    /// <summary>
    /// The same instances are seeded here and read by the mapping configuration, so both see
    /// identical Id values.
    /// </summary>
    public void Configure(EntityTypeBuilder<DocumentType> builder) => builder.HasData(Types);
}
