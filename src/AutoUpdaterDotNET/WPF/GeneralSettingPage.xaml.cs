/*
 * Settings page where the user picks the interface language and how often the scheduled update
 * task runs, then saves both. The constructor fills three combo boxes from enum values. Each entry
 * pairs a key with localized display text, and the values read from ConfigReader are preselected.
 * Selection and key events enable Save only once the page has loaded, so the constructor's own
 * preselection does not count as an edit. Save validates the time text, writes the config,
 * reschedules the task through WinTaskSchedulerUtil and returns to the settings categories page.
 * Cancel returns without saving.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using Lorbenia.Beldebex.DUpdater.Utils;

namespace Lorbenia.Beldebex.DUpdater.AutoUpdaterDotNET.WPF
{
    public partial class GeneralSettingPage
    {
        /// <summary>
        /// Combo box entry pairing an enum key with its display text. The control shows ToString,
        /// so the user sees Value, while the save and selection handlers cast SelectedItem back to
        /// read Key.
        /// </summary>
        public class GeneralComboboxItem<T>
        {
            internal T Key { get; set; }

            public string Value { get; set; }

            public override string ToString()
            {
                return Value;
            }
        }

        /// <summary>
        /// Language parsed from the config when the page opened; Save writes the language only when
        /// the selection differs from it.
        /// </summary>
        private LanguageReader.SupportedLanguages currentLanguage;
        /// <summary>
        /// Only passed on to SettingsCategories when this page navigates back.
        /// </summary>
        private readonly bool showCheckUpdatesButton;

        public GeneralSettingPage(bool showCheckUpdatesButton)
        {
            InitializeComponent();
            this.showCheckUpdatesButton = showCheckUpdatesButton;
            // currentLanguage must be set here, before the day list below takes its day names from
            // this language's culture.
            LanguageReader.ParseLanguage(ConfigReader.CurrentLanguage, out currentLanguage);
            setText();
            foreach (LanguageReader.SupportedLanguages language in Enum.GetValues(typeof(LanguageReader.SupportedLanguages)))
            {
                var item = new GeneralComboboxItem<LanguageReader.SupportedLanguages>
                {
                    Key = language,
                    Value = calitalizeFirstLetter(new CultureInfo(language.ToString().ToLower()).NativeName)
                };
                cbLanguage.Items.Add(item);
                if(language.Equals(currentLanguage))
                {
                    // Selecting here raises the SelectionChanged handler, but IsLoaded is still
                    // false, so Save is not enabled by it.
                    cbLanguage.SelectedItem = item;
                }
            }
            foreach (WinTaskSchedulerUtil.Interval interval in Enum.GetValues(typeof(WinTaskSchedulerUtil.Interval)))
            {
                var item = new GeneralComboboxItem<WinTaskSchedulerUtil.Interval>
                {
                    Key = interval,
                    Value = calitalizeFirstLetter(LanguageReader.GetString("WinTaskSchedulerUtil.Interval." + interval))
                };
                cbUpdatesInterval.Items.Add(item);
                if (interval.Equals(ConfigReader.CurrentInterval.Interval))
                {
                    cbUpdatesInterval.SelectedItem = item;
                }
            }
            var daysArray = (DayOfWeek[]) Enum.GetValues(typeof (DayOfWeek));
            // Enum.GetValues returns Sunday (0) through Saturday (6); this reorders the list to
            // start on Monday and end on Sunday.
            daysArray = new[] { daysArray[1], daysArray[2], daysArray[3], daysArray[4], daysArray[5], daysArray[6], daysArray[0] };
            foreach (DayOfWeek day in daysArray)
            {
                var item = new GeneralComboboxItem<DayOfWeek>
                {
                    Key = day,
                    Value = calitalizeFirstLetter(new CultureInfo(currentLanguage.ToString().ToLower()).DateTimeFormat.GetDayName(day))
                };
                cbEvery.Items.Add(item);
                if (day.Equals(ConfigReader.CurrentInterval.Day))
                {
                    cbEvery.SelectedItem = item;
                }
            }
            // Shows the stored time with two-digit hours and minutes regardless of culture, e.g. 9
            // hours 5 minutes as 09:05.
            tbAt.Text = ConfigReader.CurrentInterval.Time.ToString(@"hh\:mm", CultureInfo.InvariantCulture);
            // Without the task scheduler the schedule controls are disabled, while the language
            // box stays usable.
            if (!WinTaskSchedulerUtil.IsSchedulerUtilAvailable())
            {
                cbUpdatesInterval.IsEnabled = false;
                cbEvery.IsEnabled = false;
                tbAt.IsEnabled = false;
            }
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            // Returns to the categories page without writing anything.
            PageSwitcher.Switch(new SettingsCategories(showCheckUpdatesButton));
        }

        private void btnSave_Click(object sender, RoutedEventArgs e)
        {
            //save language
            LanguageReader.SupportedLanguages selectedLanguage = ((GeneralComboboxItem<LanguageReader.SupportedLanguages>)cbLanguage.SelectedItem).Key;
            if (!selectedLanguage.Equals(currentLanguage))
            {
                // Stored as the uppercased enum name.
                ConfigReader.CurrentLanguage = selectedLanguage.ToString().ToUpper();
            }
            //save interval
            WinTaskSchedulerUtil.Interval interval = ((GeneralComboboxItem<WinTaskSchedulerUtil.Interval>)cbUpdatesInterval.SelectedItem).Key;
            // Defaults to the current day and time: Never keeps both, and Daily keeps this day
            // because only its time matters.
            DayOfWeek day = DateTime.Now.DayOfWeek;
            TimeSpan time = DateTime.Now.TimeOfDay;
            switch (interval)
            {
                case WinTaskSchedulerUtil.Interval.Never:
                    break;
                case WinTaskSchedulerUtil.Interval.Daily:
                    //day is not important
                    if (!TimeSpan.TryParseExact(tbAt.Text, @"h\:mm", CultureInfo.InvariantCulture, out time))
                    {
                        new Message(Message.MessageType.Error)
                        {
                            MessageDescription = LanguageReader.GetString("GeneralSettingsPage.Code.InvalidTimeFormatDesc"),
                            MessageDetail = LanguageReader.GetString("GeneralSettingsPage.Code.InvalidTimeFormatDetail"),
                            Owner = PageSwitcher.pageSwitcher
                        }.ShowDialog();
                        return;
                    }
                    break;
                // Weekly, Monthly and any other interval also take the day from the day combo box,
                // and the time is validated the same way.
                default:
                {
                    day = ((GeneralComboboxItem<DayOfWeek>)cbEvery.SelectedItem).Key;
                    if (!TimeSpan.TryParseExact(tbAt.Text, @"h\:mm", CultureInfo.InvariantCulture, out time))
                    {
                        new Message(Message.MessageType.Error)
                        {
                            MessageDescription = LanguageReader.GetString("GeneralSettingsPage.Code.InvalidTimeFormatDesc"),
                            MessageDetail = LanguageReader.GetString("GeneralSettingsPage.Code.InvalidTimeFormatDetail"),
                            Owner = PageSwitcher.pageSwitcher
                        }.ShowDialog();
                        return;
                    }
                    break;
                }
            }
            // Replaces the whole interval setting, including the default day and time for Never,
            // before SaveConfig is called.
            ConfigReader.CurrentInterval = new ConfigReader.UpdateInterval
            {
                Interval = interval,
                Day = day,
                Time = time
            };
            // A failed config save is reported but does not stop the task from being rescheduled
            // or the page from closing.
            if(!ConfigReader.SaveConfig())
            {
                new Message(Message.MessageType.Error)
                {
                    MessageDescription = LanguageReader.GetString("GeneralSettingsPage.Code.SaveLanguageError"),
                    Owner = PageSwitcher.pageSwitcher
                }.ShowDialog();
            }
            Exception exception;
            // The task is updated for every interval, including Never. On failure, the exception
            // returned through the out parameter is shown as the message detail.
            if (!WinTaskSchedulerUtil.SetTaskInterval(interval, day, time, out exception))
            {
                new Message(Message.MessageType.Error)
                {
                    MessageDescription = LanguageReader.GetString("GeneralSettingsPage.Code.SaveTaskError"),
                    MessageDetail = exception.ToString(),
                    Owner = PageSwitcher.pageSwitcher
                }.ShowDialog();
            }
            // Navigates back after both steps, whatever their outcome.
            PageSwitcher.Switch(new SettingsCategories(showCheckUpdatesButton));
        }

        private void setText()
        {
            tbHeader.Text = LanguageReader.GetString("GeneralSettingsPage.tbHeader.Text");
            // The header text also becomes the automation name of the page switcher window that
            // owns this page's dialogs.
            AutomationProperties.SetName(PageSwitcher.pageSwitcher,LanguageReader.GetString("GeneralSettingsPage.tbHeader.Text"));
            lblDescription.Content = LanguageReader.GetString("GeneralSettingsPage.lblDescription.Content");
            lblLanguage.Content = LanguageReader.GetString("GeneralSettingsPage.lblLanguage.Content");
            lblUpdatesConfiguration.Text = LanguageReader.GetString("GeneralSettingsPage.lblUpdatesConfiguration.Text");
            lblAt.Content = LanguageReader.GetString("GeneralSettingsPage.lblAt.Content");
            lblEvery.Content = LanguageReader.GetString("GeneralSettingsPage.lblEvery.Content");
            btnCancel.Content = LanguageReader.GetString("GeneralSettingsPage.btnCancel.Content");
            btnSave.Content = LanguageReader.GetString("GeneralSettingsPage.btnSave.Content");
        }

        /// <summary>
        /// Returns an empty string for null or whitespace input. Otherwise it uppercases only the
        /// first character, e.g. "english" becomes "English", and leaves the rest unchanged.
        /// </summary>
        private static string calitalizeFirstLetter(string str)
        {
            if (string.IsNullOrWhiteSpace(str))
                return "";
            if (str.Length == 1)
                return char.ToUpper(str[0]).ToString(CultureInfo.InvariantCulture);
            return char.ToUpper(str[0]) + str.Substring(1);
        }

        /// <summary>
        /// Shows only the controls that apply to the chosen interval: Never hides time and day,
        /// Daily shows only the time, and Weekly and Monthly show both.
        /// </summary>
        private void CbUpdatesInterval_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            switch (((GeneralComboboxItem<WinTaskSchedulerUtil.Interval>) cbUpdatesInterval.SelectedItem).Key)
            {
                case WinTaskSchedulerUtil.Interval.Never:
                    // Hidden keeps the controls' space in the layout, so the page does not reflow
                    // when the interval changes.
                    lblAt.Visibility = Visibility.Hidden;
                    tbAt.Visibility = Visibility.Hidden;
                    lblEvery.Visibility = Visibility.Hidden;
                    cbEvery.Visibility = Visibility.Hidden;
                    break;
                case WinTaskSchedulerUtil.Interval.Daily:
                    lblAt.Visibility = Visibility.Visible;
                    tbAt.Visibility = Visibility.Visible;
                    lblEvery.Visibility = Visibility.Hidden;
                    cbEvery.Visibility = Visibility.Hidden;
                    break;
                case WinTaskSchedulerUtil.Interval.Weekly:
                    lblAt.Visibility = Visibility.Visible;
                    tbAt.Visibility = Visibility.Visible;
                    lblEvery.Visibility = Visibility.Visible;
                    cbEvery.Visibility = Visibility.Visible;
                    break;
                case WinTaskSchedulerUtil.Interval.Monthly:
                    lblAt.Visibility = Visibility.Visible;
                    tbAt.Visibility = Visibility.Visible;
                    lblEvery.Visibility = Visibility.Visible;
                    cbEvery.Visibility = Visibility.Visible;
                    break;
            }
            // IsLoaded is false while the constructor preselects entries, so only changes after
            // loading enable Save.
            if (IsLoaded)
                btnSave.IsEnabled = true;
        }

        private void CbLanguage_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (IsLoaded)
                btnSave.IsEnabled = true;
        }

        /// <summary>
        /// Fires on every key release in the time box, so even keys that leave the text unchanged
        /// enable Save.
        /// </summary>
        private void TbAt_KeyUp(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (IsLoaded)
                btnSave.IsEnabled = true;
        }

        private void CbEvery_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (IsLoaded)
                btnSave.IsEnabled = true;
        }
    }
}
