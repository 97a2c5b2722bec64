/*
 * Asks whether to be reminded later about an update and, if so, after how long. The constructor
 * wires both radio buttons so that the interval combo box is enabled only while Yes is checked,
 * and it loads the localized text. On load, the first interval and Yes are preselected. OK maps
 * the selected combo index to a RemindLaterFormat unit and an amount and returns true; choosing No
 * returns false and leaves both properties unset.
 */
using AutoUpdaterDotNET;
using Lorbenia.Beldebex.DUpdater.Utils;
using System;
using System.Windows;

namespace Lorbenia.Beldebex.DUpdater.AutoUpdaterDotNET.WPF
{
    public partial class RemindLaterFormWPF : Window
    {
        /// <summary>
        /// Set only by ButtonOkClick when Yes is checked; gives the unit in which RemindLaterAt is
        /// counted.
        /// </summary>
        internal RemindLaterFormat RemindLaterFormat { get; private set; }
        public Int32 RemindLaterAt { get; private set; }


        public RemindLaterFormWPF()
        {
            InitializeComponent();
            // Checked fires only when a button becomes checked, so both buttons share one handler
            // that reads the current state of radioButtonYes.
            radioButtonYes.Checked += RadioButtonYesCheckedChanged;
            radioButtonNo.Checked += RadioButtonYesCheckedChanged;
            setText();
        }

        private void setText()
        {
            Title = LanguageReader.GetString("RemindLaterFormWPF.Title");
            labelTitle.Text = LanguageReader.GetString("RemindLaterFormWPF.labelTitle.Text");
            labelDescription.Text = LanguageReader.GetString("RemindLaterFormWPF.labelDescription.Text");
            radioButtonYes.Content = LanguageReader.GetString("RemindLaterFormWPF.radioButtonYes.Content");
            radioButtonNo.Content = LanguageReader.GetString("RemindLaterFormWPF.radioButtonNo.Content");
            cbi30Min.Content = LanguageReader.GetString("RemindLaterFormWPF.cbi30Min.Content");
            cbi12Hours.Content = LanguageReader.GetString("RemindLaterFormWPF.cbi12Hours.Content");
            cbi1Day.Content = LanguageReader.GetString("RemindLaterFormWPF.cbi1Day.Content");
            cbi2Days.Content = LanguageReader.GetString("RemindLaterFormWPF.cbi2Days.Content");
            cbi4Days.Content = LanguageReader.GetString("RemindLaterFormWPF.cbi4Days.Content");
            cbi8Days.Content = LanguageReader.GetString("RemindLaterFormWPF.cbi8Days.Content");
            cbi10Days.Content = LanguageReader.GetString("RemindLaterFormWPF.cbi10Days.Content");
        }

        private void RemindLaterFormLoad(object sender, RoutedEventArgs e)
        {
            // Preselects index 0, which ButtonOkClick maps to 30 minutes.
            comboBoxRemindLater.SelectedIndex = 0;
            radioButtonYes.IsChecked = true;
        }

        private void ButtonOkClick(object sender, RoutedEventArgs e)
        {
            if (radioButtonYes.IsChecked.HasValue && radioButtonYes.IsChecked.Value)
            {
                // The indexes must follow the order of the combo items, cbi30Min through
                // cbi10Days; for example, index 3 gives Days with 2. Any other index leaves both
                // properties unchanged while DialogResult still becomes true.
                switch (comboBoxRemindLater.SelectedIndex)
                {
                    case 0:
                        RemindLaterFormat = RemindLaterFormat.Minutes;
                        RemindLaterAt = 30;
                        break;
                    case 1:
                        RemindLaterFormat = RemindLaterFormat.Hours;
                        RemindLaterAt = 12;
                        break;
                    case 2:
                        RemindLaterFormat = RemindLaterFormat.Days;
                        RemindLaterAt = 1;
                        break;
                    case 3:
                        RemindLaterFormat = RemindLaterFormat.Days;
                        RemindLaterAt = 2;
                        break;
                    case 4:
                        RemindLaterFormat = RemindLaterFormat.Days;
                        RemindLaterAt = 4;
                        break;
                    case 5:
                        RemindLaterFormat = RemindLaterFormat.Days;
                        RemindLaterAt = 8;
                        break;
                    case 6:
                        RemindLaterFormat = RemindLaterFormat.Days;
                        RemindLaterAt = 10;
                        break;
                }
                DialogResult = true;
            }
            else
            {
                DialogResult = false;
            }
        }

        private void RadioButtonYesCheckedChanged(object sender, RoutedEventArgs e)
        {
            // IsChecked is a nullable bool, and null counts as not checked, so the combo box is
            // disabled.
            comboBoxRemindLater.IsEnabled = radioButtonYes.IsChecked.HasValue && radioButtonYes.IsChecked.Value;
        }
    }
}
