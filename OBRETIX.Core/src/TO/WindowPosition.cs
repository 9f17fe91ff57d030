/*
 * Holds a window's height, width, top and left as doubles. Each public property reads and writes a
 * private property of the same name in lowercase.
 */
using System;

namespace OBRETIX.Core.TO
{
    /// <summary>
    /// Marked serializable so runtime serializers that honor this attribute can store instances.
    /// </summary>
    [Serializable()]
    public class WindowPosition
    {

        private double height { get; set; }

        private double width { get; set; }

        private double top { get; set; }

        private double left { get; set; }

        /// <summary>
        /// Arguments go in height, width, top, left order, size before position. With no
        /// parameterless constructor, every instance starts with all four values set.
        /// </summary>
        public WindowPosition(double height, double width, double top, double left)
        {
            this.height = height;
            this.width = width;
            this.top = top;
            this.left = left;
        }

        public double Height
        {
            get
            {
                return height;
            }

            set
            {
                height = value;
            }
        }

        public double Width
        {
            get
            {
                return width;
            }

            set
            {
                width = value;
            }
        }

        public double Top
        {
            get
            {
                return top;
            }

            set
            {
                top = value;
            }
        }

        public double Left
        {
            get
            {
                return left;
            }

            set
            {
                left = value;
            }
        }
    }
}
