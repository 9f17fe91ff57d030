/*
 * Pairs a tick count with a double value. The constructor sets both, and either can be changed
 * later through the properties.
 */
namespace OBRETIX.Core.TO
{
    public class Volume
    {

        #region Private Datamembers

        private long ticks;
        private double value;

        #endregion

        #region Constructor

        public Volume(long ticks, double value)
        {
            this.ticks = ticks;
            this.value = value;
        }

        #endregion

        #region Properties

        public long Ticks
        {
            get
            {
                return ticks;
            }
            set
            {
                ticks = value;
            }
        }
        public double Value
        {
            get
            {
                return this.value;
            }
            set
            {
                // this.value names the field, while the bare value is the setter's incoming
                // argument, so dropping this. would assign the argument to itself.
                this.value = value;
            }
        }

        #endregion
    }
}
