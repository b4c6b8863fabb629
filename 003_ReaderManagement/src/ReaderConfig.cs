/*
 * Mutable profile of reader and antenna layout settings that can be copied through ICloneable.
 */
using System;
using System.Collections.Generic;
using System.Drawing;

namespace ReaderManagement
{
    public class ReaderConfig : ICloneable
    {
        /// <summary>
        /// Numeric fields start at -1 and the array fields at null; only SerialNumbers starts as a
        /// real, empty list.
        /// </summary>
        public ReaderConfig()
        {
            this.ProfileName = null;
            SerialNumbers = new List<string>();
            this.AntennaCount = -1;
            this.ListSelection = null;
            this.Positions = null;
            this.GridPositions = null;
            this.GridDimension = new Point(-1, -1);
            this.GridSpacing = -1;
            this.GridMargin = new Point(-1, -1);
        }

        public string ProfileName { get; set; }

        public List<string> SerialNumbers { get; set; }
        public int AntennaCount { get; set; }
        public bool[] ListSelection { get; set; }
        public Point[] Positions { get; set; }
        public Point[] GridPositions { get; set; }
        public Point GridDimension { get; set; }
        public double GridSpacing { get; set; }
        public Point GridMargin { get; set; }

        /// <summary>
        /// A shallow copy: Point values are copied, but the clone shares the SerialNumbers list and
        /// all the arrays with the original.
        /// </summary>
        public object Clone()
        {
            return this.MemberwiseClone();
        }
    }
}
