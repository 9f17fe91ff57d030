/*
 * Supplies WPF layout strings for a two-part ladder chart: the constructor's type picks the row
 * split and colours, where type 1 gives a 40/60 top/bottom split and any other type 60/40 with
 * different colours. Margin is the only mutable value, exposed as a thickness string.
 */
using System;
using System.ComponentModel;

namespace OBRETIX.Core.TO
{
    public class LadderChart
        : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        private void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        private int margin;
        private int type;

        public LadderChart(int type)
        {
            this.type = type;
            this.margin = 0;
        }

        public int Type
        {
            get { return this.type; }
        }

        /// <summary>
        /// Only MarginText is announced on change, so bindings should use the text form rather than
        /// this number.
        /// </summary>
        public int Margin
        {
            get { return this.margin; }
            set
            {
                if (this.margin != value)
                {
                    this.margin = value;
                    OnPropertyChanged("MarginText");
                }
            }
        }

        public string MarginText
        {
            // Formats a WPF thickness with the margin on the right only, e.g. 12 gives "0,0,12,0".
            get { return string.Format("0,0,{0},0", this.margin); }
        }

        public string TopHeight
        {
            // Star sizes, so the two rows share the height proportionally; TopHeight and
            // BottomHeight always add up to 100*.
            get { return this.type == 1 ? "40*" : "60*"; }
        }

        public string BottomHeight
        {
            get { return this.type == 1 ? "60*" : "40*"; }
        }

        public string TopBackground
        {
            get { return this.type == 1 ? "#5AB964" : "#14499E"; }
        }

        public string BottomBackground
        {
            get { return this.type == 1 ? "#14499E" : "#ED1B2E"; }
        }
    }
}
