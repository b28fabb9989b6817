/*
 * Main menu of the application. Each click handler creates a new window, so clicking twice opens
 * two. Every handler except product multi-select uses Show, so the main window stays usable;
 * product multi-select uses ShowDialog and blocks until it closes.
 */
using System.Windows;
using Backoffice.UI.Views;
using Shared.Wpf.Components;

namespace Backoffice.UI;

public partial class MainWindow : BackofficeWindow
{
    /// <summary>
    /// The BackofficeWindow constructor runs first and sets the owner and start position before the
    /// markup loads.
    /// </summary>
    public MainWindow()
    {
        InitializeComponent();
    }

    private void Customers_Click(object sender, RoutedEventArgs e) => new CustomerDetailWindow().Show();

    private void Suppliers_Click(object sender, RoutedEventArgs e) => new SupplierDetailWindow().Show();

    private void Products_Click(object sender, RoutedEventArgs e) => new ProductDetailWindow().Show();

    /// <summary>
    /// The dialog's result is ignored.
    /// </summary>
    private void ProductMultiSelect_Click(object sender, RoutedEventArgs e) => new ProductMultiSelectDialog().ShowDialog();

    private void StockLevels_Click(object sender, RoutedEventArgs e) => new StockLevelIndexWindow().Show();

    private void Traceability_Click(object sender, RoutedEventArgs e) => new TraceabilityWindow().Show();

    private void Company_Click(object sender, RoutedEventArgs e) => new CompanyDetailWindow().Show();

    private void Carriers_Click(object sender, RoutedEventArgs e) => new CarrierIndexWindow().Show();

    private void Drivers_Click(object sender, RoutedEventArgs e) => new DriverDetailWindow().Show();

    private void Employees_Click(object sender, RoutedEventArgs e) => new EmployeeDetailWindow().Show();

    /// <summary>
    /// Supplier orders open straight in a detail window.
    /// </summary>
    private void SupplierOrders_Click(object sender, RoutedEventArgs e) => new DocumentRFDetailWindow().Show();

    /// <summary>
    /// Goods receipts also open straight in the RM detail window, with no index first.
    /// </summary>
    private void GoodsReceipts_Click(object sender, RoutedEventArgs e) => new DocumentRMDetailWindow().Show();

    /// <summary>
    /// Supplier returns open an index window first.
    /// </summary>
    private void SupplierReturns_Click(object sender, RoutedEventArgs e) => new DocumentDFIndexWindow().Show();

    private void SupplierEntries_Click(object sender, RoutedEventArgs e) => new DocumentSIDetailWindow().Show();

    private void Reports_Click(object sender, RoutedEventArgs e) => new ReportIndexWindow().Show();

    /// <summary>
    /// Customer orders open their index window.
    /// </summary>
    private void CustomerOrders_Click(object sender, RoutedEventArgs e) => new DocumentECIndexWindow().Show();

    /// <summary>
    /// Shipments open their index window.
    /// </summary>
    private void Shipments_Click(object sender, RoutedEventArgs e) => new DocumentEXIndexWindow().Show();

    private void DocumentsMS_Click(object sender, RoutedEventArgs e) => new DocumentMSDetailWindow().Show();

    private void DocumentsOP_Click(object sender, RoutedEventArgs e) => new DocumentOPIndexWindow().Show();

    private void Production_Click(object sender, RoutedEventArgs e) => new ProductionWindow().Show();

    /// <summary>
    /// Transport guides and delivery guides each open their own index window.
    /// </summary>
    private void TransportGuides_Click(object sender, RoutedEventArgs e) => new DocumentGTIndexWindow().Show();

    private void DeliveryGuides_Click(object sender, RoutedEventArgs e) => new DocumentGRIndexWindow().Show();
}
