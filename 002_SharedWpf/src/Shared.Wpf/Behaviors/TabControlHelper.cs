/*
 * Keeps a TabControl's selection on a visible tab while AutoSelectFirstVisible is on. Each TabItem
 * container's IsVisibleChanged is watched. Whenever the selected tab is missing or not Visible,
 * the first Visible container is selected, or the selection is cleared if none is. Hooks are
 * attached on Loaded and removed on Unloaded. Because containers may not exist yet at load time, a
 * StatusChanged handler on the ItemContainerGenerator hooks them again once generation completes.
 */
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace Shared.Wpf.Behaviors;

public static class TabControlHelper
{
    public static readonly DependencyProperty AutoSelectFirstVisibleProperty =
        DependencyProperty.RegisterAttached(
            "AutoSelectFirstVisible",
            typeof(bool),
            typeof(TabControlHelper),
            new PropertyMetadata(false, OnAutoSelectFirstVisibleChanged));

    /// <summary>
    /// Holds the one generator handler per control so Unloaded can detach that exact delegate. Keys
    /// are weak, so an entry disappears with its control.
    /// </summary>
    private static readonly ConditionalWeakTable<TabControl, EventHandler> StatusChangedHandlers = new();

    public static bool GetAutoSelectFirstVisible(DependencyObject obj) =>
        (bool)obj.GetValue(AutoSelectFirstVisibleProperty);

    public static void SetAutoSelectFirstVisible(DependencyObject obj, bool value) =>
        obj.SetValue(AutoSelectFirstVisibleProperty, value);

    private static void OnAutoSelectFirstVisibleChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not TabControl tabControl)
        {
            return;
        }

        // Work starts only on Loaded, so enabling the property on a control that is already loaded
        // hooks nothing until its next Loaded event.
        if ((bool)e.NewValue)
        {
            tabControl.Loaded += TabControl_Loaded;
            tabControl.Unloaded += TabControl_Unloaded;
        }
        else
        {
            tabControl.Loaded -= TabControl_Loaded;
            tabControl.Unloaded -= TabControl_Unloaded;
        }
    }

    private static void TabControl_Loaded(object sender, RoutedEventArgs e)
    {
        TabControl tabControl = (TabControl)sender;
        // The generator is hooked first so containers created later are covered, and then
        // containers that already exist are hooked.
        HookGenerator(tabControl);
        HookContainers(tabControl);
    }

    private static void TabControl_Unloaded(object sender, RoutedEventArgs e)
    {
        TabControl tabControl = (TabControl)sender;
        if (StatusChangedHandlers.TryGetValue(tabControl, out var handler))
        {
            tabControl.ItemContainerGenerator.StatusChanged -= handler;
            StatusChangedHandlers.Remove(tabControl);
        }
        UnhookContainers(tabControl);
    }

    private static void HookGenerator(TabControl tabControl)
    {
        // Detaches the handler from an earlier Loaded, so repeated load cycles do not stack
        // handlers.
        if (StatusChangedHandlers.TryGetValue(tabControl, out var previous))
        {
            tabControl.ItemContainerGenerator.StatusChanged -= previous;
        }

        EventHandler handler = (_, _) =>
        {
            // The status passes through several values, and containers can be queried reliably
            // only once it reaches ContainersGenerated.
            if (tabControl.ItemContainerGenerator.Status == GeneratorStatus.ContainersGenerated)
            {
                HookContainers(tabControl);
            }
        };

        StatusChangedHandlers.AddOrUpdate(tabControl, handler);
        tabControl.ItemContainerGenerator.StatusChanged += handler;
    }

    private static void HookContainers(TabControl tabControl)
    {
        foreach (var item in tabControl.Items)
        {
            if (tabControl.ItemContainerGenerator.ContainerFromItem(item) is TabItem tab)
            {
                // Removing before adding leaves exactly one subscription however often this runs.
                // Removing a handler that is not attached does nothing.
                tab.IsVisibleChanged -= Tab_IsVisibleChanged;
                tab.IsVisibleChanged += Tab_IsVisibleChanged;
            }
        }
    }

    private static void UnhookContainers(TabControl tabControl)
    {
        foreach (var item in tabControl.Items)
        {
            if (tabControl.ItemContainerGenerator.ContainerFromItem(item) is TabItem tab)
            {
                tab.IsVisibleChanged -= Tab_IsVisibleChanged;
            }
        }
    }

    private static void Tab_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (sender is not TabItem tab)
        {
            return;
        }

        // A container that has been detached from its control returns null here and is ignored.
        if (ItemsControl.ItemsControlFromItemContainer(tab) is not TabControl tabControl)
        {
            return;
        }

        TabItem? selectedTab = tabControl.SelectedItem as TabItem;

        // Visibility is compared rather than IsVisible, so a tab hidden only because an ancestor
        // is hidden still counts as visible. For example, if tabs A, B and C exist with A selected
        // and A is collapsed, then B is selected.
        if (selectedTab is null || selectedTab.Visibility != Visibility.Visible)
        {
            SelectFirstVisible(tabControl);
        }
    }

    private static void SelectFirstVisible(TabControl tabControl)
    {
        foreach (var item in tabControl.Items)
        {
            if (tabControl.ItemContainerGenerator.ContainerFromItem(item) is TabItem tab
                && tab.Visibility == Visibility.Visible)
            {
                tabControl.SelectedItem = tab;
                return;
            }
        }

        // Also reached when Items is empty or no containers exist yet.
        tabControl.SelectedIndex = -1;
    }
}
