using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Shared.Data;
using Shared.Data.Entities;

namespace Shared.Client.Managers;

/// <summary>This workstation's session: its terminal is the one whose code is the setting Terminal:Code.</summary>
public class SessionManager
{
    public SessionManager(IDbContextFactory<BackofficeDbContext> contextFactory, IConfiguration configuration)
    {
        using var context = contextFactory.CreateDbContext();
        var code = configuration["Terminal:Code"];
        TerminalId = context.Set<Terminal>().Where(t => t.Code == code).Select(t => t.Id).FirstOrDefault();
    }

    public Guid? TerminalId { get; }
}
