/*
 * Holds a selection's fixed identity (id, name and handicap) and its two live prices. It raises
 * PropertyChanged so that bound views refresh when a price moves. The constructor sets the
 * identity once, and only code inside this assembly can set the prices.
 */
using System.ComponentModel;

namespace OBRETIX.Core.TO
{
    /// <summary>
    /// One selection of a filter row with its best back and lay prices (null when none).
    /// </summary>
    public class SelectionInfo : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// With no subscriber attached, nothing is raised and the call does nothing.
        /// </summary>
        private void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        private long id;
        private string name;
        private double handicap;
        private double? backOdd;
        private double? layOdd;

        public SelectionInfo(long id, string name, double handicap, int sort)
        {
            this.id = id;
            this.name = name;
            this.handicap = handicap;
        }

        public long Id
        {
            get { return this.id; }
        }

        public string Name
        {
            get { return this.name; }
        }

        public double Handicap
        {
            get { return this.handicap; }
        }

        public double? BackOdd
        {
            get { return this.backOdd; }
            internal set
            {
                // This is a lifted comparison on nullable doubles: null to null or 2.5 to 2.5
                // raises nothing, while null to 2.5 or 2.5 to null counts as a change and
                // notifies.
                if (this.backOdd != value)
                {
                    this.backOdd = value;
                    OnPropertyChanged("BackOdd");
                }
            }
        }
        public double? LayOdd
        {
            get { return this.layOdd; }
            internal set
            {
                // The same rule as BackOdd applies, so setting an unchanged lay price never fires
                // a redundant notification.
                if (this.layOdd != value)
                {
                    this.layOdd = value;
                    OnPropertyChanged("LayOdd");
                }
            }
        }
    }
}
