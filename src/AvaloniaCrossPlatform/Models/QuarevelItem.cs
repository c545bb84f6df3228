/*
 * Holds one row of the main item list, with every field kept as a display string. Each setter
 * stores the value and raises PropertyChanged under the property's own name, which
 * CallerMemberName supplies, so bound views refresh. The event fires even when the new value
 * equals the old one. ToString joins the name, status and information into one line.
 */
using System;
using System.ComponentModel;

namespace AvaloniaCrossPlatform.Models
{
    public class QuarevelItem : INotifyPropertyChanged
    {
        private string _guid;
        /// <summary>
        /// The unique identifier of the item.
        /// </summary>
        public string Guid { 
            get => _guid; 
            set { _guid = value; OnPropertyChanged(); } 
        }

        private string _name;
        /// <summary>
        /// The name of the item.
        /// </summary>
        public string Name { 
            get => _name; 
            set { _name = value; OnPropertyChanged(); } 
        }

        private string _file;
        /// <summary>
        /// The file path of the item.
        /// </summary>
        public string File { 
            get => _file; 
            set { _file = value; OnPropertyChanged(); } 
        }

        private string _status;
        /// <summary>
        /// The current status of the item.
        /// </summary>
        public string Status { 
            get => _status; 
            set { _status = value; OnPropertyChanged(); } 
        }

        private string _information;
        /// <summary>
        /// Additional information about the item.
        /// </summary>
        public string Information { 
            get => _information; 
            set { _information = value; OnPropertyChanged(); } 
        }

        private string _dateTime;
        /// <summary>
        /// The date and time the item was last updated.
        /// </summary>
        public string DateTime { 
            // Holds text rather than a DateTime; the view model fills it with a short date string.
            get => _dateTime; 
            set { _dateTime = value; OnPropertyChanged(); } 
        }

        #region Methods

        #region Events

        public event PropertyChangedEventHandler PropertyChanged;

        #endregion

        protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
        {
            // Skips raising when nothing has subscribed.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public override string ToString()
        {
            return $"{Name}, Status: {Status}, Information: {Information}";
        }

        #endregion
    }
}
