/*
 * Gives the Entity Framework Core reads and writes shared by the entity services, each public call
 * opening its own context from the factory and disposing it before it returns. Listing and paging
 * build one query by chaining Include, Search, Order and PaginateAsync, and navigation ranks
 * records by the string column OrderKey names. SaveAsync walks the EF model: AssignIds gives ids,
 * Copy builds a detached graph, and that copy is either added or merged into the stored record
 * with its child collections. Saving and deleting end with three change events on the event store;
 * subclasses may change OrderKey, SearchFields or any public call.
 */
using System.Collections;
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata;
using Shared.Data;
using Shared.Data.Common;
using Shared.Events;
using Shared.Events.Interfaces;
using Shared.Interfaces;

namespace Shared.Services;

/// <summary>The calls every entity service shares. Each call works on a fresh context, so several may run at once.</summary>
public class EntityService<T>(IDbContextFactory<BackofficeDbContext> contextFactory, IEntityEventStore entityEventStore) : IEntityService<T> where T : class, IEntity
{
    protected readonly IDbContextFactory<BackofficeDbContext> ContextFactory = contextFactory;
    protected readonly IEntityEventStore EntityEventStore = entityEventStore;

    /// <summary>The column records are navigated and searched by.</summary>
    protected virtual string OrderKey => "Code";

    /// <summary>
    /// Names of the properties Search matches against; a name that is not a string property of T is
    /// skipped, and when a search text is given at least one must remain, because the matches are
    /// joined with an unseeded Aggregate.
    /// </summary>
    protected virtual string[] SearchFields => ["Code", "Name"];

    /// <summary>
    /// Applies the paths in order as string Includes, so a dotted path such as "Lines.Taxes" loads
    /// nested navigations; null means no includes.
    /// </summary>
    protected static IQueryable<T> Include(IQueryable<T> query, IEnumerable<string>? includes)
        => (includes ?? []).Aggregate(query, (q, path) => q.Include(path));

    public virtual async Task<List<T>> GetAllAsync(string[]? includes = null, bool tracking = true)
    {
        await using var context = await ContextFactory.CreateDbContextAsync();
        var query = Include(context.Set<T>(), includes);
        // With tracking false the query adds AsNoTracking, so EF keeps no change snapshots for the
        // returned entities.
        return await (tracking ? query : query.AsNoTracking()).ToListAsync();
    }

    public virtual async Task<T?> FindByIdAsync(Guid id, params string[]? includes)
    {
        await using var context = await ContextFactory.CreateDbContextAsync();
        // Returns null when no record has the id; since the context is disposed on return,
        // navigations not named in includes are not loaded here.
        return await Include(context.Set<T>(), includes).FirstOrDefaultAsync(e => e.Id == id);
    }

    public virtual async Task<T?> FindByCodeAsync(string code)
    {
        await using var context = await ContextFactory.CreateDbContextAsync();
        // Reads a property named Code through EF.Property, so it works for any T whose model maps
        // a Code column; nothing is included, and null comes back when no record matches.
        return await context.Set<T>().FirstOrDefaultAsync(e => EF.Property<string>(e, "Code") == code);
    }

    public virtual async Task<T?> GetFirstAsync()
    {
        await using var context = await ContextFactory.CreateDbContextAsync();
        // The OrderKey comparison runs in the database, so the order follows its collation: with
        // codes A, B and C, first gives A and last gives C.
        return await context.Set<T>().OrderBy(e => EF.Property<string>(e, OrderKey)).FirstOrDefaultAsync();
    }

    public virtual async Task<T?> GetLastAsync()
    {
        await using var context = await ContextFactory.CreateDbContextAsync();
        return await context.Set<T>().OrderByDescending(e => EF.Property<string>(e, OrderKey)).FirstOrDefaultAsync();
    }

    public virtual async Task<T?> GetNextAsync(Guid currentId)
    {
        await using var context = await ContextFactory.CreateDbContextAsync();
        // Reads the current record's OrderKey value, then takes the smallest key strictly greater
        // than it: with keys A, B, C and current B the result is C, and at C it is null; records
        // sharing the current key are passed over.
        var key = await context.Set<T>().Where(e => e.Id == currentId).Select(e => EF.Property<string>(e, OrderKey)).FirstOrDefaultAsync();
        return await context.Set<T>().Where(e => string.Compare(EF.Property<string>(e, OrderKey), key) > 0)
            .OrderBy(e => EF.Property<string>(e, OrderKey)).FirstOrDefaultAsync();
    }

    public virtual async Task<T?> GetPreviousAsync(Guid currentId)
    {
        await using var context = await ContextFactory.CreateDbContextAsync();
        var key = await context.Set<T>().Where(e => e.Id == currentId).Select(e => EF.Property<string>(e, OrderKey)).FirstOrDefaultAsync();
        // Mirror of GetNextAsync: the largest key strictly less than the current one, so from B it
        // returns A and from A it returns null.
        return await context.Set<T>().Where(e => string.Compare(EF.Property<string>(e, OrderKey), key) < 0)
            .OrderByDescending(e => EF.Property<string>(e, OrderKey)).FirstOrDefaultAsync();
    }

    public virtual async Task<PaginatedResult<T>> GetPaginatedAsync(int page, int pageSize, string? searchQuery, List<OrderCriterion<T>> orderCriteria, string[]? includes = null)
    {
        await using var context = await ContextFactory.CreateDbContextAsync();
        // Searching comes before ordering and paging, so the page count PaginateAsync computes is
        // that of the filtered records.
        return await PaginateAsync(Order(Search(Include(context.Set<T>(), includes), searchQuery), orderCriteria), page, pageSize);
    }

    protected static IQueryable<T> Order(IQueryable<T> query, List<OrderCriterion<T>> orderCriteria)
    {
        IOrderedQueryable<T>? ordered = null;
        foreach (var criterion in orderCriteria)
        {
            var descending = criterion.Direction == SortDirection.Descending;
            // The first criterion starts the ordering and each later one breaks its ties: [Name
            // ascending, Code descending] gives OrderBy(Name).ThenByDescending(Code).
            ordered = ordered == null
                ? (descending ? query.OrderByDescending(criterion.KeySelector) : query.OrderBy(criterion.KeySelector))
                : (descending ? ordered.ThenByDescending(criterion.KeySelector) : ordered.ThenBy(criterion.KeySelector));
        }
        // An empty criteria list leaves the query unordered, so Skip and Take then page in
        // whatever order the database returns.
        return ordered ?? query;
    }

    /// <summary>Keeps the records whose search fields contain the text, case-insensitively.</summary>
    protected IQueryable<T> Search(IQueryable<T> query, string? searchQuery)
    {
        // Null, empty or blank text returns the query unfiltered.
        if (string.IsNullOrWhiteSpace(searchQuery))
            return query;

        var entity = Expression.Parameter(typeof(T));
        var like = typeof(DbFunctionsExtensions).GetMethod(nameof(DbFunctionsExtensions.Like), [typeof(DbFunctions), typeof(string), typeof(string)])!;
        // The text is trimmed and wrapped in percent signs, so " egg " becomes "%egg%", which
        // matches anywhere in the field.
        var pattern = Expression.Constant($"%{searchQuery.Trim()}%");
        // Builds e => Like(e.Code, pattern) || Like(e.Name, pattern) as an expression tree that EF
        // can turn into SQL; a name GetProperty cannot find on T gives null and fails the
        // string-type check.
        var body = SearchFields.Where(f => typeof(T).GetProperty(f)?.PropertyType == typeof(string))
            .Select(f => (Expression)Expression.Call(like, Expression.Constant(EF.Functions), Expression.Property(entity, f), pattern))
            .Aggregate(Expression.OrElse);
        return query.Where(Expression.Lambda<Func<T, bool>>(body, entity));
    }

    /// <summary>Reads one page: page -1 is the last page, and pages out of range are clamped to the first or the last.</summary>
    protected static async Task<PaginatedResult<T>> PaginateAsync(IQueryable<T> query, int page, int pageSize)
    {
        // Counts the filtered records in a query of its own before reading the page.
        var count = await query.CountAsync();
        // With 45 records and pageSize 20 there are (45 + 19) / 20 = 3 pages; no records still
        // gives one page, and pageSize must be positive or the division throws.
        var totalPages = Math.Max(1, (count + pageSize - 1) / pageSize);
        // In that example page -1 or 5 becomes 3 and page 0 becomes 1.
        page = page == -1 || page > totalPages ? totalPages : Math.Max(1, page);

        // Page 3 of that example skips 40 records and takes the last 5.
        return new PaginatedResult<T>
        {
            Items = await query.Skip((page - 1) * pageSize).Take(pageSize).ToListAsync(),
            CurrentPage = page,
            TotalPages = totalPages
        };
    }

    /// <summary>Saves the record with its own child collections (added, changed and removed children); references are saved by their key only.</summary>
    public virtual async Task<T> SaveAsync(T entity)
    {
        await using var context = await ContextFactory.CreateDbContextAsync();
        // T must be an entity type of this context's model, since the result is used without a
        // null check.
        var entityType = context.Model.FindEntityType(typeof(T))!;
        // Ids are set on the caller's own objects before the lookup, so a record without one is
        // searched under a new id, not found and added, and the caller sees the ids afterwards.
        AssignIds(entityType, entity);

        // Loads the stored record with every collection at every depth, so Merge can compare each
        // level of children with the copy.
        var existing = await Include(context.Set<T>(), OwnedPaths(entityType, "")).FirstOrDefaultAsync(e => e.Id == entity.Id);
        if (existing == null)
            context.Add(Copy(entityType, entity));
        else
            Merge(context, entityType, existing, Copy(entityType, entity));

        await context.SaveChangesAsync();
        // Reached only after SaveChangesAsync succeeds; if it throws, no event is sent.
        PublishChanged(entity);
        // Returns the object passed in, now carrying the ids AssignIds gave, not the tracked copy.
        return entity;
    }

    public virtual async Task DeleteAsync(T entity)
    {
        await using var context = await ContextFactory.CreateDbContextAsync();
        // Only the top record is loaded; what happens to its children on Remove follows the delete
        // behaviour set in the model.
        var existing = await context.Set<T>().FirstOrDefaultAsync(e => e.Id == entity.Id);
        if (existing != null)
        {
            context.Remove(existing);
            await context.SaveChangesAsync();
        }
        // Change events go out even when no stored record had the id.
        PublishChanged(entity);
    }

    protected void PublishChanged(T entity)
    {
        // Three events in this order, each carrying the caller's entity rather than a stored
        // record.
        EntityEventStore.Publish(new EntityChangedEvent<T>(entity));
        EntityEventStore.Publish(new EntitiesChangedEvent<T>(entity));
        EntityEventStore.Publish(new EntityUpdatedEvent<T>(entity));
    }

    /// <summary>The collection navigations: the children that belong to the record.</summary>
    private static IEnumerable<INavigation> OwnedCollections(IEntityType entityType)
        => entityType.GetNavigations().Where(n => n.IsCollection);

    /// <summary>
    /// Builds dotted include paths for the whole collection tree, each parent before its children:
    /// a collection Lines whose items have a collection Taxes gives "Lines", then "Lines.Taxes".
    /// </summary>
    private static IEnumerable<string> OwnedPaths(IEntityType entityType, string prefix)
        => OwnedCollections(entityType).SelectMany(n => OwnedPaths(n.TargetEntityType, prefix + n.Name + ".").Prepend(prefix + n.Name));

    /// <summary>
    /// Gives a new Guid only to records whose Id is null, then does the same for every child in
    /// each collection at any depth; a null collection counts as empty.
    /// </summary>
    private static void AssignIds(IEntityType entityType, object entity)
    {
        ((IEntity)entity).Id ??= Guid.NewGuid();
        foreach (var navigation in OwnedCollections(entityType))
            foreach (var child in (IEnumerable?)navigation.PropertyInfo!.GetValue(entity) ?? Array.Empty<object>())
                AssignIds(navigation.TargetEntityType, child);
    }

    /// <summary>A detached copy of the record's columns and children; each reference given as an object sets its foreign key.</summary>
    private static object Copy(IEntityType entityType, object source)
    {
        // Needs a parameterless constructor on the entity's CLR type.
        var copy = Activator.CreateInstance(entityType.ClrType)!;
        // Copies every mapped property backed by a CLR property, keys and foreign keys included;
        // shadow properties are skipped.
        foreach (var property in entityType.GetProperties().Where(p => p.PropertyInfo != null))
            property.PropertyInfo!.SetValue(copy, property.PropertyInfo.GetValue(source));

        // A reference object overrides the foreign key copied above: Customer set to a record with
        // id X makes the copy's first foreign-key property X, and only that first key property is
        // set.
        foreach (var navigation in entityType.GetNavigations().Where(n => n.IsOnDependent && n.PropertyInfo != null))
            if (navigation.PropertyInfo!.GetValue(source) is IEntity reference)
                navigation.ForeignKey.Properties[0].PropertyInfo?.SetValue(copy, reference.Id);

        foreach (var navigation in OwnedCollections(entityType))
        {
            // Children are copied recursively into a new List of the child type, so a null
            // collection on the input becomes empty on the copy, and Merge then removes every
            // stored child of that collection.
            var children = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(navigation.TargetEntityType.ClrType))!;
            foreach (var child in (IEnumerable?)navigation.PropertyInfo!.GetValue(source) ?? Array.Empty<object>())
                children.Add(Copy(navigation.TargetEntityType, child));
            navigation.PropertyInfo.SetValue(copy, children);
        }
        return copy;
    }

    private static void Merge(DbContext context, IEntityType entityType, object existing, object copy)
    {
        // Copies the scalar values onto the tracked record; EF marks only those that differ as
        // modified.
        context.Entry(existing).CurrentValues.SetValues(copy);
        foreach (var navigation in OwnedCollections(entityType))
        {
            // The tracked collection loaded by the Include in SaveAsync; it must implement IList
            // so new children can be added to it.
            var current = (IList)navigation.PropertyInfo!.GetValue(existing)!;
            var wanted = ((IEnumerable)navigation.PropertyInfo.GetValue(copy)!).Cast<IEntity>().ToList();

            // Stored children whose id is missing from the wanted list are removed; the ToList
            // snapshot keeps the loop off the collection while EF may be changing it.
            foreach (var child in current.Cast<IEntity>().Where(c => wanted.All(w => w.Id != c.Id)).ToList())
                context.Remove(child);

            foreach (var child in wanted)
            {
                // Children are paired by id: stored {A, B} and wanted {B', C} remove A, merge B'
                // into B and add C.
                var match = current.Cast<IEntity>().FirstOrDefault(c => c.Id == child.Id);
                if (match != null)
                    Merge(context, navigation.TargetEntityType, match, child);
                else
                {
                    // A new child joins the tracked collection and is tracked as Added together
                    // with its own children.
                    current.Add(child);
                    context.Add(child);
                }
            }
        }
    }
}
