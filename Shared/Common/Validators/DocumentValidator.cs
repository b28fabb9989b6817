/*
 * Checks in order that a document has a type, a series and a status, returning at the first
 * missing one with its Portuguese message.
 */
using Shared.Data.Entities;

namespace Shared.Common.Validators;

public class DocumentValidator
{
    public ValidationResult Validate(Document document)
    {
        if (document.DocumentTypeId == null)
            return ValidationResult.Invalid("O tipo de documento é obrigatório");
        if (document.SeriesId == null)
            return ValidationResult.Invalid("A série é obrigatória");
        if (document.DocumentStatus == null)
            return ValidationResult.Invalid("O estado do documento é obrigatório");
        return ValidationResult.Valid;
    }
}
