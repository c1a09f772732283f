/*
 * Serializable container for a list of LED items, with a layout index of 1 and brightness 100.
 */
using System;
using System.Collections.Generic;

namespace LibCynotro
{
    [Serializable]
    public class PhLed
    {
        public List<PhLedItem> leds;
        public int layoutIndex = 1;
        public int brightness = 100;

        public PhLed()
        {
            this.leds = new List<PhLedItem>();
        }
    }
}
