using Shared.Data.Common;

namespace Shared.Common.Models;

/// <summary>Wraps an entity for editing; GetEntity returns a new entity with the edited values.</summary>
public abstract class EntityModel<T>(T entity) : ObservableModel where T : class, IEntity, new()
{
    protected readonly T Entity = entity;

    protected EntityModel() : this(new T())
    {
    }

    public Guid? Id
    {
        get => Entity.Id;
        set => Set(Entity.Id, value, v => Entity.Id = v);
    }

    /// <summary>A copy of the wrapped entity: its columns and references; models with child collections put their children's entities in it.</summary>
    public virtual T GetEntity()
    {
        var copy = new T();
        foreach (var property in typeof(T).GetProperties().Where(p => p.CanRead && p.CanWrite))
            property.SetValue(copy, property.GetValue(Entity));
        return copy;
    }
}
