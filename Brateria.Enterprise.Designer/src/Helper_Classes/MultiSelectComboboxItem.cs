/*
 * A bindable combo-box item holding a text and a selection flag. PropertyChanged is raised only
 * when a setter actually changes a value. The constructor writes the fields directly, so the
 * initial values raise no notification.
 */
using System.ComponentModel;

namespace Brateria.Enterprise.Designer.Helper_Classes
{
    public class MultiSelectComboboxItem : INotifyPropertyChanged
    {
        public MultiSelectComboboxItem(string txt, bool selected)
        {
           _text = txt;
            _isselected = selected; 
        }
        public event PropertyChangedEventHandler PropertyChanged;
        private string _text;
        private bool _isselected;
        public string Text
        {
            get => _text;
            set
            {
                if (_text != value)
                {
                    _text = value;
                    OnPropertyChanged("Text");
                }
            }
        }


        public bool IsSelected
        {
            get => _isselected;
            set
            {
                if (_isselected != value)
                {
                    _isselected = value;
                    OnPropertyChanged("IsSelected");
                }
            }
        }

        protected virtual void OnPropertyChanged(string propertyName)
        {
            // A null or empty name is dropped instead of raised. Data binding reads an empty name
            // as "all properties changed".
            if (string.IsNullOrEmpty(propertyName))
                return;

            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
