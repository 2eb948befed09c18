/*
 * Code-behind for a time picker made of an hours box, a minutes box and a pair of AM/PM elements.
 * While the user types, each TextChanged handler removes the characters just added when the text
 * no longer parses to an integer in range: 1–12 for hours, 0–59 for minutes. When a box loses
 * focus and holds nothing valid, it falls back to a default. The AM and PM elements swap
 * visibility on each click, so one is shown and the other collapsed.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows;
using System.Windows.Controls.Primitives;

namespace BribeRo
{
    public partial class SchedulePicker : UserControl
    {
        public SchedulePicker()
        {
            this.InitializeComponent();
        }

        private void night_h_TextChanged(object sender, TextChangedEventArgs e)
        {
            TextBox tb = sender as TextBox;
            // Blank or whitespace-only text is allowed so the user can clear the box while
            // editing; the LostFocus handler supplies a default later.
            if (string.IsNullOrWhiteSpace(tb.Text))
            {
                return;
            }

            int tmp = -1;
            var valid = int.TryParse(tb.Text, out tmp);
            if (valid)
            {
                if (tmp < 1 || tmp > 12)
                {
                    valid = false;
                }
            }

            // remove invalid input
            if (!valid)
            {
                // Only the first change is undone. For example, typing "3" after "1" gives "13"
                // with Offset 1 and AddedLength 1, and Remove(1, 1) restores "1". The assignment
                // raises TextChanged again, which re-checks the shortened text.
                var ch = e.Changes.ElementAt(0);
                var pos = ch.Offset;
                var len = ch.AddedLength;

                tb.Text = tb.Text.Remove(pos, len);
            }
        }

        private void night_h_LostFocus(object sender, RoutedEventArgs e)
        {
            int tmp = -1;
            var valid = int.TryParse(tbHours.Text, out tmp);
            if (valid)
            {
                if (tmp < 1 || tmp > 12)
                {
                    valid = false;
                }
            }
            if (!valid)
            {
                // Any text that does not parse to 1–12, including blank, becomes "12".
                tbHours.Text = "12";
            }
        }

        private void night_m_TextChanged(object sender, TextChangedEventArgs e)
        {
            TextBox tb = sender as TextBox;
            if (string.IsNullOrWhiteSpace(tb.Text))
            {
                return;
            }

            int tmp = -1;
            var valid = int.TryParse(tb.Text, out tmp);
            if (valid)
            {
                // Minutes accept 0–59, so "0" and "00" are both kept while typing.
                if (tmp < 0 || tmp > 59 )
                {
                    valid = false;
                }
            }

            // remove invalid input
            if (!valid)
            {
                var ch = e.Changes.ElementAt(0);
                var pos = ch.Offset;
                var len = ch.AddedLength;

                tb.Text = tb.Text.Remove(pos, len);
            }
        }

        private void night_m_LostFocus(object sender, RoutedEventArgs e)
        {
            int tmp = -1;
            var valid = int.TryParse(tbMinutes.Text, out tmp);
            if (valid)
            {
                if (tmp < 0 || tmp > 59)
                {
                    valid = false;
                }
            }
            if (!valid)
            {
                // Blank or out-of-range minutes become "0".
                tbMinutes.Text = "0";
            }
        }

        private void night_am_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Clicking the visible AM element hides it and shows PM, and the PM handler does the
            // reverse, so the two act as one toggle.
            night_am.Visibility = Visibility.Collapsed;
            night_pm.Visibility = Visibility.Visible;
        }

        private void night_pm_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            night_am.Visibility = Visibility.Visible;
            night_pm.Visibility = Visibility.Collapsed;
        }
    }
}
