/*
 * Kinds of document line; Entry and PlaceholderIN share Document's value and PlaceholderOUT shares
 * Exit's, so each pair compares equal.
 */
namespace Shared.Data.Enums;

public enum DocumentLineType
{
    DocumentLineDefault,
    DocumentLineComment,
    DocumentLineProduction,
    DocumentLinePlannedConsumption,
    DocumentLineByproduct,
    DocumentLineInternalUse,
    Informative,
    Service,
    Charge,
    Discount,
    Package,
    Document,
    Entry = Document,
    PlaceholderIN = Document,
    Exit,
    PlaceholderOUT = Exit,
    Empty,
}
