/*
 * Search window for vehicles: EntitySearchWindow given IVehicleService and each vehicle's Code.
 */
using Shared.Data.Entities;
using Shared.DI.Infrastructure;
using Shared.Interfaces;

namespace Backoffice.UI.Views;

public class VehicleSearchWindow() : EntitySearchWindow<Vehicle>("Pesquisar viatura", ServiceLocator.GetRequiredService<IVehicleService>(), v => v.Code);
