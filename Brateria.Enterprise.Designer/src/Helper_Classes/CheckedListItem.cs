/*
 * Wraps one value of T for a check-box list without storing a checked flag. IsChecked reads the
 * state from a list the caller passes in, and setting it adds the value to that list or removes
 * it. Several items built over the same list therefore edit it together. Strings are matched on
 * ToString ignoring case, and all other types use the list's default equality.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;


namespace Brateria.Enterprise.Designer.Helper_Classes
{
    public class CheckedListItem<T> : INotifyPropertyChanged
    {
        #region Private Members

        private string _name;
        public T item;

        private readonly List<T> _items;
#endregion

        public event PropertyChangedEventHandler PropertyChanged;

        #region Constructor

        public CheckedListItem() { }

        public CheckedListItem(List<T> items, T item, string name)
        {
            _items = items;
            _name = name;
            this.item = item;
        }
       
        #endregion

        public string Name
        {
            get { return _name; }
            set { _name = value; }
        }

        /// <summary>
        /// Example for strings: with the list holding "Admin" and item "admin", the getter returns
        /// true, and setting false removes "Admin" along with every other case variant.
        /// </summary>
        public bool IsChecked
        {
            get
            {
                if (typeof(T) != typeof(string))
                {
                    return _items.Contains(item);
                }
                else
                {
                    return _items.Any(p => p.ToString().Equals(item.ToString(), StringComparison.InvariantCultureIgnoreCase));
                }
            }
            set
            {
                if (typeof(T) != typeof(string))
                {
                    if (value)
                    {
                        // The Contains check keeps the shared list from holding the same value
                        // twice; Remove below drops only the first match.
                        if (!_items.Contains(item))
                        {
                            _items.Add(item);
                        }
                    }
                    else
                    {
                        if (_items.Contains(item))
                        {
                            _items.Remove(item);
                        }
                    }
                }
                else
                {
                    if (value)
                    {
                        if (!_items.Any(p => p.ToString().Equals(item.ToString(), StringComparison.InvariantCultureIgnoreCase)))
                        {
                            _items.Add(item);
                        }
                    }
                    else
                    {
                        _items.RemoveAll(p => p.ToString().Equals(item.ToString(), StringComparison.InvariantCultureIgnoreCase));
                    }
                }
            }
        }
        #region PropertyChanged Handler

        void OnNotifyPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        #endregion
    }
}
