/*
 * Declares the Terminal service: only the shared entity calls, nothing added.
 */
using Shared.Data.Entities;

namespace Shared.Interfaces;

public interface ITerminalService : IEntityService<Terminal>
{
}
