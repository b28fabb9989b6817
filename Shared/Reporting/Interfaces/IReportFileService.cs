/*
 * Report file service: reads with or without the template Content, adds, updates, copies under a
 * new name and renames; ReportFileService implements it.
 */
using Shared.Data.Entities;
using Shared.Interfaces;

namespace Reporting.Interfaces;

public interface IReportFileService : IEntityService<ReportFile>
{
    Task<List<ReportFile>> GetAllAsync(bool withContent);

    Task<List<ReportFile>> GetByTypeIdAsync(string reportTypeId, bool withContent);

    Task<ReportFile?> FindByIdAsync(Guid? id, bool withContent);

    Task<ReportFile> AddAsync(ReportFile reportFile);

    Task UpdateAsync(ReportFile reportFile);

    Task<ReportFile> DuplicateAsync(Guid? id, string newName);

    Task<ReportFile> RenameAsync(Guid? id, string newName);
}
