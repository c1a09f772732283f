/*
 * Holds lighting settings as plain integers and flags; the constructor sets symmetry 0, power 1
 * and both swaps off, and leaves mode, brightness, speed and direction at 0.
 */
using System.Collections.Generic;
using System.Drawing;

namespace LibCynotro
{
    public class Light
    {
        public int Mode { get; set; }

        public int Brightness { get; set; }

        public int Speed { get; set; }

        public int Direction { get; set; }

        public int Symmetry { get; set; }

        public int Power { get; set; }

        public bool UpDownSwap { get; set; }

        public bool LeftRightSwap { get; set; }

        public List<Color> Colors { get; set; }

        public Light()
        {
            this.Symmetry = 0;
            this.Power = 1;
            this.UpDownSwap = false;
            this.LeftRightSwap = false;
            // Colors starts with four entries, red, green, blue and yellow in that order, and
            // callers may change or replace the list.
            this.Colors = new List<Color>();
            this.Colors.Add(Color.FromArgb(255, 0, 0));
            this.Colors.Add(Color.FromArgb(0, 255, 0));
            this.Colors.Add(Color.FromArgb(0, 0, 255));
            this.Colors.Add(Color.FromArgb(255, 255, 0));
        }
    }
}
