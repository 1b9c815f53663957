/*
 * Attached property that lets any element carry hint text, which goes to BaseStation.SetHintText
 * when the mouse enters the element and is cleared when it leaves.
 */
using System.Windows;
using System.Windows.Input;

namespace BaseStationNet
{
  public static class SmartloadHint
  {
    public static readonly DependencyProperty HintTextProperty = DependencyProperty.RegisterAttached("HintText", 
        typeof(string), typeof(SmartloadHint), 
        new UIPropertyMetadata(null, new PropertyChangedCallback(HintTextChanged)));

    public static string GetHintText(DependencyObject obj)
    {
        return (string)obj.GetValue(HintTextProperty);
    }

    public static void SetHintText(DependencyObject obj, string value)
    {
        obj.SetValue(HintTextProperty, value);
    }

    private static void HintTextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
      FrameworkElement hintObject = sender as FrameworkElement;
      // Only FrameworkElements get the mouse handlers; on other objects the value is stored but
      // never shown.
      if (hintObject != null)
      {
        // Removing each handler before adding it keeps a single subscription however often the
        // text changes, since delegates to the same static method compare equal.
        hintObject.MouseEnter -= new MouseEventHandler(hintObject_MouseEnter);
        hintObject.MouseEnter += new MouseEventHandler(hintObject_MouseEnter);

        hintObject.MouseLeave -= new MouseEventHandler(hintObject_MouseLeave);
        hintObject.MouseLeave += new MouseEventHandler(hintObject_MouseLeave);
      }
    }

    static void hintObject_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
    {
      BaseStation.SetHintText(null);
    }

    static void hintObject_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
    {
      // Reads the property when the mouse enters, so a change made while the pointer is elsewhere
      // shows on the next entry; setting the text to null leaves the handlers attached, and
      // entering then passes null.
      BaseStation.SetHintText(GetHintText((DependencyObject)sender));
    }
  }
}
