namespace OBRETIX.Core.TO
{
    /// <summary>
    /// Range of total matched volume a filter accepts; 0 to Double.MaxValue means any volume.
    /// </summary>
    public class MatchedRange
    {
        private double min;
        private double max;

        public MatchedRange(double min, double max)
        {
            this.min = min;
            this.max = max;
        }

        public double Min
        {
            get { return this.min; }
        }

        public double Max
        {
            get { return this.max; }
        }
    }
}
