/*
 * Wraps one document file for display in a list. FullName holds the path and Name takes the
 * file-name part of it. IsSelected starts true and notifies only when it changes.
 */
using System.Windows;
using System.IO;
using Telerik.Windows.Controls;

namespace Brateria.Enterprise.Designer.ViewModels.MainViewModels
{
    public class TestDocument : ViewModelBase
    {
        public TestDocument(string fullName)
        {
            FullName = fullName;
        }

        public string FullName { get; set; }

        public string Name { 
            get {
                return Path.GetFileName(FullName);
            }}
        
        private bool _isSelected = true;
        public bool IsSelected
        {
            get { return _isSelected; }
            set
            {
                if (_isSelected != value)
                {
                    _isSelected = value;
                    OnPropertyChanged("IsSelected");
                }
            }        
        }
    }
}
