using System.Windows;
using Backoffice.Factories;
using Backoffice.Interfaces;
using Backoffice.UI.Services;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Reporting.Interfaces;
using Shared.Client.Interfaces;
using Shared.DI.Infrastructure;
using Shared.Interfaces;

namespace Backoffice.UI;

public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        var configuration = new ConfigurationBuilder()
            .SetBasePath(AppContext.BaseDirectory)
            .AddJsonFile("appsettings.json")
            .Build();

        var services = new ServiceCollection().AddSharedServices(configuration);
        services.AddSingleton<IMessageDialogManager, MessageDialogManager>();
        services.AddSingleton<IToastManager, ToastManager>();
        services.AddSingleton<IUIThreadHelper, UIThreadHelper>();
        services.AddSingleton<IWindowFactory, WindowFactory>();
        services.AddSingleton<IPrintingService, PrintingService>();
        services.AddSingleton<IReportManager, ReportManager>();
        foreach (var viewModel in typeof(App).Assembly.GetTypes().Where(t => t.IsClass && !t.IsAbstract && t.Name.EndsWith("VM")))
            services.AddTransient(viewModel);

        ServiceLocator.ServiceProvider = services.BuildServiceProvider().EnsureDatabase();

        new MainWindow().Show();
    }
}
