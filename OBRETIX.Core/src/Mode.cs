/*
 * Holds an on/off training-mode flag and raises PropertyChanged whenever it actually changes, so
 * bound listeners can react. A shared static instance is exposed, but the public constructor also
 * allows separate instances with their own flag and event.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace OBRETIX.Core
{
    public sealed class Mode : INotifyPropertyChanged
    {
        private static readonly Mode instance = new Mode();

        private bool isTrainingMode;

        public Mode() { }

        public static Mode Instance
        {
            get
            {
                return instance;
            }
        }

        public bool IsTrainingMode
        {
            get
            {
                return isTrainingMode;
            }
            set
            {
                // Assigning the current value again raises no event.
                if (value != isTrainingMode)
                {
                    isTrainingMode = value;
                    NotifyPropertyChanged("IsTrainingMode");
                }
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        private void NotifyPropertyChanged(String info)
        {
            // The null-conditional invoke skips raising when no handler is attached.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(info));
        }
    }
}
