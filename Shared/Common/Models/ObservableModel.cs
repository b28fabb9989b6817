using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Shared.Common.Models;

/// <summary>An editable model: each change raises PropertyChanged and sets IsChanged, also when a child in one of its collections changes.</summary>
public abstract partial class ObservableModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Every collection made by Children, kept so Dispose can unhook it and dispose its items.
    /// </summary>
    private readonly List<INotifyCollectionChanged> _collections = [];

    [ObservableProperty]
    private bool isChanged;

    /// <summary>Raised when a child of one of the model's collections changes, with the child as sender.</summary>
    public event PropertyChangedEventHandler? ChildPropertyChanged;

    protected bool Set<TValue>(TValue current, TValue value, Action<TValue> assign, [CallerMemberName] string? propertyName = null)
    {
        // An equal value changes nothing: no PropertyChanged is raised and IsChanged is left as it
        // is.
        if (EqualityComparer<TValue>.Default.Equals(current, value))
            return false;

        // The value is stored before the event, so handlers read the new value.
        assign(value);
        OnPropertyChanged(propertyName);
        IsChanged = true;
        return true;
    }

    /// <summary>A collection of child models whose changes mark this model as changed.</summary>
    protected ObservableCollection<TModel> Children<TModel>(IEnumerable<TModel>? items) where TModel : ObservableModel
    {
        var collection = new ChildCollection<TModel>(items ?? []);
        foreach (var item in collection)
            item.PropertyChanged += Child_PropertyChanged;
        collection.CollectionChanged += Children_CollectionChanged;
        _collections.Add(collection);
        return collection;
    }

    private void Children_CollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        // On a Move the item is in both lists; unhooking before hooking leaves it subscribed
        // exactly once.
        foreach (ObservableModel item in e.OldItems ?? Array.Empty<ObservableModel>())
            item.PropertyChanged -= Child_PropertyChanged;
        foreach (ObservableModel item in e.NewItems ?? Array.Empty<ObservableModel>())
            item.PropertyChanged += Child_PropertyChanged;
        // Adding, removing or reordering children marks this model as changed.
        IsChanged = true;
    }

    private void Child_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // A child's IsChanged going back to false does not mark this model; any other change,
        // including IsChanged becoming true, does.
        if (e.PropertyName != nameof(IsChanged) || ((ObservableModel)sender!).IsChanged)
            IsChanged = true;
        ChildPropertyChanged?.Invoke(sender, e);
    }

    /// <summary>Clearing removes the children one by one, so each removed child is let go as on a Remove.</summary>
    private sealed class ChildCollection<TModel>(IEnumerable<TModel> items) : ObservableCollection<TModel>(items)
    {
        protected override void ClearItems()
        {
            // Each RemoveAt raises a Remove carrying the item, which a Reset would not.
            while (Count > 0)
                RemoveAt(Count - 1);
        }
    }

    public virtual void Dispose()
    {
        foreach (var collection in _collections)
        {
            collection.CollectionChanged -= Children_CollectionChanged;
            // The list is typed as INotifyCollectionChanged, so it is cast to enumerate; only
            // Children fills it, so every item is an ObservableModel.
            foreach (ObservableModel item in (IEnumerable<object>)collection)
            {
                item.PropertyChanged -= Child_PropertyChanged;
                item.Dispose();
            }
        }
        _collections.Clear();
        GC.SuppressFinalize(this);
    }
}
