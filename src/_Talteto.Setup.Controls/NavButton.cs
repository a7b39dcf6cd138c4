/*
 * Defines a button whose static constructor tells WPF to look up a default style keyed to
 * NavButton.
 */
using System.Windows;
using System.Windows.Controls;

namespace _Talteto.Setup.Controls
{
    public class NavButton : Button
    {
        static NavButton()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(NavButton), new FrameworkPropertyMetadata(typeof(NavButton)));
        }
    }
}
