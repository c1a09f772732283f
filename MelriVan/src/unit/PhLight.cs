/*
 * Holds serializable lighting settings as plain integers plus a palette of eight fixed colours.
 * The constructor sets Mode to 3 and Input and Symmetry to 0, leaves Value and Value2 at 0, and
 * fills the palette with red, orange, yellow, green, cyan, blue, violet and pink.
 */
using System.Collections.Generic;
using System.Drawing;
using System;

namespace MelriVan.unit;
[Serializable]
public class PhLight
{
    public int Input { get; set; }
    public int Mode { get; set; }
    public int Symmetry { get; set; }
    public int Value { get; set; }
    public int Value2 { get; set; }
    public List<Color> FixedColor { get; set; }
    
    public PhLight()
    {
        Input = 0;
        Mode = 3;
        Symmetry = 0;
        FixedColor = new List<Color>();
        FixedColor.Add(Color.FromArgb(255, 0, 0));
        FixedColor.Add(Color.FromArgb(255, 200, 0));
        FixedColor.Add(Color.FromArgb(255, 255, 0));
        FixedColor.Add(Color.FromArgb(0, 255, 0));
        FixedColor.Add(Color.FromArgb(0, 255, 255));
        FixedColor.Add(Color.FromArgb(0, 0, 255));
        FixedColor.Add(Color.FromArgb(200, 0, 255));
        FixedColor.Add(Color.FromArgb(255, 0, 200));
    }
}
