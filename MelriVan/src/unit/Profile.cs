/*
 * Serializable profile with an index, a name, two flags, a list of ports and one LED object; it
 * starts with no ports and both flags false.
 */
using System.Collections.Generic;
using System;
using LibCynotro;

namespace MelriVan.unit;

[Serializable]
public class Profile
{
    public int Index { get; set; }
    public string Name { get; set; }
    public bool IsSafety { get; set; }
    public bool IsChanged { get; set; }
    public List<PhPort> Ports { get; set; }
    public PhLed Led { get; set; }

    public Profile()
    {
        IsSafety = false;
        IsChanged = false;
        Ports = new List<PhPort>();
        Led = new PhLed();
    }
}
