/*
 * A text box that selects all of its text when it gets keyboard focus or is double-clicked. The
 * first mouse click on an unfocused box only gives it focus, so that click doesn't place the caret
 * and clear the fresh selection.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Lorbenia.Beldebex.DUpdater.AutoUpdaterDotNET.WPF
{
   internal class ClickSelectTextBox : TextBox
   {
      public ClickSelectTextBox()
      {
         // Passing true as the last argument makes these handlers run even after the built-in
         // TextBox handling has already marked the event handled.
         AddHandler(PreviewMouseLeftButtonDownEvent,
                    new MouseButtonEventHandler(SelectivelyIgnoreMouseButton), true);
         AddHandler(GotKeyboardFocusEvent,
                    new RoutedEventHandler(SelectAllText), true);
         AddHandler(MouseDoubleClickEvent,
                    new RoutedEventHandler(SelectAllText), true);
      }

      static void SelectivelyIgnoreMouseButton(object sender,
                                               MouseButtonEventArgs e) {
         // Find the TextBox
         DependencyObject parent = e.OriginalSource as UIElement;
         while (parent != null && !(parent is TextBox))
         {
            parent = VisualTreeHelper.GetParent(parent);
         }

         if (parent != null)
         {
            var textBox = (TextBox)parent;
            // Only the click that brings focus in is swallowed. Later clicks pass through, so the
            // user can still place the caret normally.
            if (!textBox.IsKeyboardFocusWithin)
            {
               // If the text box is not yet focused, give it the focus and
               // stop further processing of this click event.
               textBox.Focus();
               e.Handled = true;
            }
         }
      }

      static void SelectAllText(object sender, RoutedEventArgs e)
      {
         var textBox = e.OriginalSource as TextBox;
         if (textBox != null)
            textBox.SelectAll();
      }
   }
}
