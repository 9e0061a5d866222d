using System.Windows;

namespace Rooms.Helpers
{
    /// <summary>
    /// Marks the sidebar button of the page on show; MainWindow's nav-button style highlights it.
    /// </summary>
    public static class NavHelper
    {
        public static readonly DependencyProperty IsActiveProperty =
            DependencyProperty.RegisterAttached("IsActive", typeof(bool), typeof(NavHelper), new PropertyMetadata(false));

        public static bool GetIsActive(DependencyObject element) => (bool)element.GetValue(IsActiveProperty);

        public static void SetIsActive(DependencyObject element, bool value) => element.SetValue(IsActiveProperty, value);
    }
}
