/*
 * Search window for users: EntitySearchWindow given IUserService and each user's Code.
 */
using Shared.Data.Entities;
using Shared.DI.Infrastructure;
using Shared.Interfaces;

namespace Backoffice.UI.Views;

public class UserSearchWindow() : EntitySearchWindow<User>("Pesquisar utilizador", ServiceLocator.GetRequiredService<IUserService>(), u => u.Code);
