using System.ComponentModel;

namespace ClientPlugins.Timelines.GoogleCalendar
{
    /// <summary>
    /// A calendar of the account to choose in the wizard; IsDefault marks the primary calendar.
    /// </summary>
    public class GoogleCalendarListItem : INotifyPropertyChanged
    {
        private bool isChecked;

        public event PropertyChangedEventHandler PropertyChanged;

        public string Id { get; set; }

        public string Name { get; set; }

        public bool IsDefault { get; set; }

        public bool IsChecked
        {
            get => isChecked;
            set
            {
                if (isChecked == value)
                    return;

                isChecked = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsChecked)));
            }
        }
    }
}
