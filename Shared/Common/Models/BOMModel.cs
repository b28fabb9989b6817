/*
 * Wraps a bill of materials for editing, keeping its lines as BOMLineModel children; GetEntity
 * rebuilds the lines list from those models rather than from the list the wrapped entity held.
 */
using System.Collections.ObjectModel;
using Shared.Data.Entities;

namespace Shared.Common.Models;

public class BOMModel : EntityModel<BOM>
{
    public BOMModel(BOM bom) : base(bom)
    {
        Lines = Children((bom.Lines ?? []).Select(l => new BOMLineModel(l)));
    }

    public string Name { get => Entity.Name; set => Set(Entity.Name, value, v => Entity.Name = v); }

    public ObservableCollection<BOMLineModel> Lines { get; }

    public override BOM GetEntity()
    {
        var bom = base.GetEntity();
        bom.Lines = Lines.Select(l => l.GetEntity()).ToList();
        return bom;
    }
}
