/*
 * Keeps running timing figures for one repeated loop. Each AddData call counts a pass, stores its
 * duration and the interval it was due within, folds the duration into a running mean, and counts
 * the pass as late when it overran. It then raises change notifications for the four figures that
 * bindings show. Nothing is ever reset, and Name is fixed at construction.
 */
using System.ComponentModel;

namespace OBRETIX.Core.TO.APIStatus
{
    /// <summary>
    /// Timing of one loop: each pass records how long it took against the interval it is meant to
    /// keep. A pass longer than that interval counts as late.
    /// </summary>
    public class CoreStatus : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        private void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        private string name;
        private int count;
        private int lateCount;
        private double lastMs;
        private double averageMs;
        private int expectedMs;

        public CoreStatus(string name)
        {
            this.name = name;
        }

        public string Name
        {
            get { return this.name; }
        }

        public int LateCount
        {
            get { return this.lateCount; }
        }

        public double LastMs
        {
            get { return this.lastMs; }
        }

        public double AverageMs
        {
            get { return this.averageMs; }
        }

        public bool IsLate
        {
            // Judged on the latest pass only, against the latest expected interval. It is false
            // before any pass, because count is still 0 then.
            get { return this.count > 0 && this.lastMs > this.expectedMs; }
        }

        public void AddData(double ms, int expectedMs)
        {
            this.count++;
            this.lastMs = ms;
            this.expectedMs = expectedMs;
            // Incremental mean, so no sum is kept. Passes of 100 ms then 300 ms give 0 + (100 - 0)
            // / 1 = 100, then 100 + (300 - 100) / 2 = 200. count is incremented first, so the
            // first pass divides by 1.
            this.averageMs += (ms - this.averageMs) / this.count;
            // A pass equal to its interval is on time: 50 ms against 50 is not late.
            if (ms > expectedMs)
            {
                this.lateCount++;
            }
            OnPropertyChanged("LateCount");
            OnPropertyChanged("LastMs");
            OnPropertyChanged("AverageMs");
            OnPropertyChanged("IsLate");
        }
    }
}
