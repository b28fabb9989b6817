using System.Windows.Media;

namespace Backoffice.UI.Common;

/// <summary>One grader lane of the production screen.</summary>
public class LaneModel
{
    public int Number { get; set; }
    public Brush? Fill { get; set; }
    public Brush? Stroke { get; set; }
    public string Status { get; set; } = string.Empty;
}
