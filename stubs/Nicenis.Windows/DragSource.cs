// Stand-in for the drag source of the Nicenis WPF library, which NuGet does not serve: only
// DragSource.SetData. Dragging the element with the left button starts a WPF drag that carries
// the data set on it.
using System.Windows;
using System.Windows.Input;

namespace Nicenis.Windows
{
    public static class DragSource
    {
        private static readonly DependencyProperty DataProperty =
            DependencyProperty.RegisterAttached("Data", typeof(object), typeof(DragSource));

        private static readonly DependencyProperty StartPointProperty =
            DependencyProperty.RegisterAttached("StartPoint", typeof(Point?), typeof(DragSource));

        /// <summary>
        /// Sets what a drag of the element carries; setting it again replaces the data.
        /// </summary>
        public static void SetData(DependencyObject element, object data)
        {
            element.SetValue(DataProperty, data);
            UIElement uiElement = element as UIElement;
            if (uiElement != null)
            {
                uiElement.PreviewMouseLeftButtonDown -= Element_PreviewMouseLeftButtonDown;
                uiElement.PreviewMouseLeftButtonDown += Element_PreviewMouseLeftButtonDown;
                uiElement.PreviewMouseMove -= Element_PreviewMouseMove;
                uiElement.PreviewMouseMove += Element_PreviewMouseMove;
            }
        }

        private static void Element_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            UIElement element = (UIElement)sender;
            element.SetValue(StartPointProperty, e.GetPosition(element));
        }

        private static void Element_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            UIElement element = (UIElement)sender;
            Point? start = (Point?)element.GetValue(StartPointProperty);
            if (e.LeftButton != MouseButtonState.Pressed || start == null)
            {
                element.SetValue(StartPointProperty, null);
                return;
            }
            Vector moved = e.GetPosition(element) - start.Value;
            if (System.Math.Abs(moved.X) >= SystemParameters.MinimumHorizontalDragDistance ||
                System.Math.Abs(moved.Y) >= SystemParameters.MinimumVerticalDragDistance)
            {
                element.SetValue(StartPointProperty, null);
                DragDrop.DoDragDrop(element, element.GetValue(DataProperty), DragDropEffects.Copy | DragDropEffects.Move);
            }
        }
    }
}
