using Shared.Data.Common;

namespace Shared.Common.Models;

/// <summary>An entity model that can be created from its entity through the model type: TModel.New(entity).</summary>
public abstract class BaseEntityModel<TEntity, TModel> : EntityModel<TEntity>
    where TEntity : class, IEntity, new()
    where TModel : BaseEntityModel<TEntity, TModel>
{
    protected BaseEntityModel()
    {
    }

    protected BaseEntityModel(TEntity entity) : base(entity)
    {
    }

    public static TModel New(TEntity entity) => (TModel)Activator.CreateInstance(typeof(TModel), entity)!;
}
