/*
 * Animates one dependency property of a WPF element between two values, optionally looping,
 * forcing the element visible at the start, collapsing it when the duration ends, or detaching it
 * from its parent when done. FadeFromTo does all the work; the fade and width helpers only choose
 * the property, end values and flags. Each helper returns the element so calls can be chained.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace BaseStationNet {
    internal static class ExtensionMethods {
        public static T FadeFromTo<T>(this T uiElement, double fromOpacity, double toOpacity,
            DependencyProperty dp, int durationInMilliseconds, bool loopAnimation,
            bool showOnStart, bool collapseOnFinish, bool removeOnFinish = false) where T : UIElement {

            TimeSpan duration = TimeSpan.FromMilliseconds(durationInMilliseconds);
            DoubleAnimation fadeAnimation = new DoubleAnimation(fromOpacity, toOpacity, new Duration(duration));

            if (loopAnimation)
                fadeAnimation.RepeatBehavior = RepeatBehavior.Forever;

            // The handler runs on Completed, which an animation repeating forever does not raise,
            // so looping and removal do not combine.
            if (removeOnFinish) {
                fadeAnimation.Completed += (sender, args) => {
                    var parent = VisualTreeHelper.GetParent(uiElement);
                    if (parent != null) {
                        // Only a Panel or ContentControl parent is handled; any other parent
                        // leaves the element attached.
                        if (typeof(Panel).IsAssignableFrom(parent.GetType()))
                            ((Panel)parent).Children.Remove(uiElement);
                        else if (typeof(ContentControl).IsAssignableFrom(parent.GetType()))
                            ((ContentControl)parent).Content = null;
                    }
                };
            }

            uiElement.BeginAnimation(dp, fadeAnimation);
            if (showOnStart) {
                // An animated Visibility, such as the Collapsed key frame left by an earlier fade
                // out, would override the local Visible value, so that clock is cleared first.
                uiElement.ApplyAnimationClock(UIElement.VisibilityProperty, null);
                uiElement.Visibility = Visibility.Visible;
            }

            if (collapseOnFinish) {
                // One discrete key frame at the end keeps the element visible while it fades, then
                // collapses it, e.g. after 333 ms for FadeOut.
                ObjectAnimationUsingKeyFrames visibilityAnimation = new ObjectAnimationUsingKeyFrames() { Duration = new Duration(duration) };
                visibilityAnimation.KeyFrames.Add(
                    new DiscreteObjectKeyFrame(Visibility.Collapsed, KeyTime.FromTimeSpan(duration))
                );
                uiElement.BeginAnimation(UIElement.VisibilityProperty, visibilityAnimation);
            }
            return uiElement;
        }

        public static T FadeIn<T>(this T uiElement, int durationInMilliseconds = 333) where T : UIElement {
            return FadeFromTo(uiElement, 0, 1, UIElement.OpacityProperty, durationInMilliseconds, false, true, false);
        }

        public static T FadeOut<T>(this T uiElement, int durationInMilliseconds = 333) where T : UIElement {
            return FadeFromTo(uiElement, 1, 0, UIElement.OpacityProperty, durationInMilliseconds, false, false, true);
        }

        public static T FadeOutAndRemove<T>(this T uiElement, int durationInMilliseconds = 333) where T : UIElement {
            return FadeFromTo(uiElement, 1, 0, UIElement.OpacityProperty, durationInMilliseconds, false, false, false, true);
        }

        public static T CollapseLeft<T>(this T uiElement, int durationInMilliseconds) where T : FrameworkElement {
            return FadeFromTo(uiElement, uiElement.Width, 0, FrameworkElement.WidthProperty, durationInMilliseconds, false, true, false);
        }

        public static T ExpandRight<T>(this T uiElement, int durationInMilliseconds, double targetWidth) where T : FrameworkElement {
            return FadeFromTo(uiElement, uiElement.Width, targetWidth, FrameworkElement.WidthProperty, durationInMilliseconds, false, false, false);
        }
    }
}
