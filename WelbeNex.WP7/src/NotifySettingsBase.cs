/*
 * Base for data-contract settings classes that raise PropertyChanged through setValue only when a
 * value actually changes.
 */
using System;
using System.ComponentModel;
using System.Runtime.Serialization;
namespace WelbeNex.WP7
{
    [DataContract]
    public abstract class NotifySettingsBase : INotifyPropertyChanged
    {

        #region Events
        public event PropertyChangedEventHandler PropertyChanged;
        #endregion

        protected void NotifyPropertyChanged(string PropertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(PropertyName));
            }
        }

        /// <summary>
        /// object.Equals handles nulls, so an equal value raises no event; the field is written
        /// before listeners run, so they read the new value.
        /// </summary>
        protected void setValue<T>(string name, T value, ref T current)
        {
            if (!object.Equals(value, current))
            {
                current = value;
                NotifyPropertyChanged(name);
            }
        }
    }
}
