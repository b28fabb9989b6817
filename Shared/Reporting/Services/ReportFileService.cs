/*
 * Stores report templates through the shared entity service and reads them in one of two shapes:
 * whole, or without Content for lists. Every read goes through ReadAsync, which filters, orders by
 * name and returns untracked objects, so changing a result changes nothing until it is passed to
 * SaveAsync, as AddAsync, UpdateAsync, DuplicateAsync and RenameAsync do.
 */
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using Reporting.Interfaces;
using Shared.Data;
using Shared.Data.Entities;
using Shared.Events.Interfaces;
using Shared.Services;

namespace Reporting.Services;

public class ReportFileService(IDbContextFactory<BackofficeDbContext> contextFactory, IEntityEventStore entityEventStore)
    : EntityService<ReportFile>(contextFactory, entityEventStore), IReportFileService
{
    protected override string OrderKey => nameof(ReportFile.Name);

    /// <summary>
    /// The predicate f =&gt; true keeps every file.
    /// </summary>
    public Task<List<ReportFile>> GetAllAsync(bool withContent) => ReadAsync(withContent, f => true);

    public Task<List<ReportFile>> GetByTypeIdAsync(string reportTypeId, bool withContent) => ReadAsync(withContent, f => f.ReportTypeId == reportTypeId);

    /// <summary>
    /// Reuses the list query and takes its first row, so a missing Id gives null.
    /// </summary>
    public async Task<ReportFile?> FindByIdAsync(Guid? id, bool withContent) => (await ReadAsync(withContent, f => f.Id == id)).FirstOrDefault();

    /// <summary>The files without their template unless asked for: lists need only the names.</summary>
    private async Task<List<ReportFile>> ReadAsync(bool withContent, Expression<Func<ReportFile, bool>> predicate)
    {
        await using var context = await ContextFactory.CreateDbContextAsync();
        var query = context.Set<ReportFile>().AsNoTracking().Where(predicate);
        // The projection fills only Id, Name, ReportTypeId and IsInternal, leaving Content and
        // ReportType unset.
        if (!withContent)
            query = query.Select(f => new ReportFile { Id = f.Id, Name = f.Name, ReportTypeId = f.ReportTypeId, IsInternal = f.IsInternal });
        return await query.OrderBy(f => f.Name).ToListAsync();
    }

    public Task<ReportFile> AddAsync(ReportFile reportFile) => SaveAsync(reportFile);

    public Task UpdateAsync(ReportFile reportFile) => SaveAsync(reportFile);

    /// <summary>A copy of the file under the new name; the copy of an internal report can be edited.</summary>
    public async Task<ReportFile> DuplicateAsync(Guid? id, string newName)
    {
        var source = await FindByIdAsync(id, true) ?? throw new InvalidOperationException("Relatório não encontrado");
        // The copy gets no Id and IsInternal is not copied, so it keeps the default false.
        return await SaveAsync(new ReportFile { Name = newName, ReportTypeId = source.ReportTypeId, Content = source.Content });
    }

    public async Task<ReportFile> RenameAsync(Guid? id, string newName)
    {
        // Read with content so that the object passed back to SaveAsync still carries its
        // template.
        var reportFile = await FindByIdAsync(id, true) ?? throw new InvalidOperationException("Relatório não encontrado");
        reportFile.Name = newName;
        return await SaveAsync(reportFile);
    }
}
