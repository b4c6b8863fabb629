/*
 * Base for view models. IsInDesignMode reports whether the code runs inside a XAML designer, and
 * reports false if that check throws.
 */
using System;
using System.ComponentModel;
using System.Windows;

namespace BTRUpdater.MVVM
{
    public class ViewModelBase : NotificationBase
    {
        public bool IsInDesignMode 
        { 
            get
            {
                try
                {
                    return DesignerProperties.GetIsInDesignMode(new DependencyObject());
                }
                catch(Exception)
                {
                    return false;
                }
            } 
        }
    }
}
