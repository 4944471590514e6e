/*
 * A toggle button that opens its attached ContextMenu below itself, keeps its checked state tied
 * to the menu's open state and passes its data context to the menu.
 */
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Data;

namespace SollaVo.Control
{
    public class DropDownButton : ToggleButton
    {
        public DropDownButton()
        {
            // Binding IsChecked to this button's Menu.IsOpen makes the button uncheck itself when
            // the menu closes.
            Binding binding = new Binding("Menu.IsOpen") { Source = this };
            SetBinding(IsCheckedProperty, binding);

            // The menu sits in a separate popup, so the button copies its DataContext to the menu
            // on each change.
            DataContextChanged += (sender, args) =>
            {
                if (Menu != null) Menu.DataContext = DataContext;
            };
        }

        public static readonly DependencyProperty MenuProperty =
           DependencyProperty.Register("Menu", typeof(System.Windows.Controls.ContextMenu), typeof(DropDownButton), new UIPropertyMetadata(null, OnMenuChanged));

        public System.Windows.Controls.ContextMenu Menu
        {
            get { return (System.Windows.Controls.ContextMenu)GetValue(MenuProperty); }
            set { SetValue(MenuProperty, value); }
        }

        /// <summary>
        /// Covers a menu assigned after the data context is already set.
        /// </summary>
        static void OnMenuChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            DropDownButton button = (DropDownButton)d;
            System.Windows.Controls.ContextMenu menu = (System.Windows.Controls.ContextMenu)e.NewValue;

            if (menu != null)
            {
                menu.DataContext = button.DataContext;
            }
        }

        /// <summary>
        /// Clicking opens the menu rather than toggling, and IsChecked follows through the binding.
        /// With no menu, a click does nothing.
        /// </summary>
        protected override void OnClick()
        {
            if (Menu != null)
            {
                Menu.PlacementTarget = this;
                Menu.Placement = PlacementMode.Bottom;
                Menu.IsOpen = true;
            }
        }
    }
}
