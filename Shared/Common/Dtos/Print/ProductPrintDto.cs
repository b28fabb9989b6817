/*
 * Print DTO for products; it declares no members.
 */
namespace Shared.Common.Dtos.Print;

public class ProductPrintDto;
