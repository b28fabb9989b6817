/*
 * Keeps fourteen production lanes in an observable list; construction and the generated Refresh
 * command both rebuild it through FillLanes, restoring every lane to the same default look and
 * status.
 */
using Backoffice.UI.Common;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Collections.ObjectModel; 
using System.Windows.Media;
using Brushes = System.Windows.Media.Brushes;

namespace Backoffice.UI.ViewModels
{
    public partial class ProductionVM : ObservableObject
    {
        [ObservableProperty]
        private ObservableCollection<LaneModel> _lanes = new();

        public ProductionVM()
        {
            FillLanes();
        }

        private void FillLanes()
        {
            // Clearing first keeps the list at exactly fourteen entries instead of appending
            // duplicates on each refresh.
            Lanes.Clear();
            for (int i = 1; i <= 14; i++)
            {
                Lanes.Add(new LaneModel
                {
                    Number = i,
                    Fill = Brushes.LightBlue,
                    Stroke = Brushes.Black,
                    Status = "Active"
                });
            }
        }

        /// <summary>
        /// The attribute generates a RefreshCommand property that the view can bind to.
        /// </summary>
        [RelayCommand]
        protected void Refresh()
        {
            FillLanes();
        }
    }
}
