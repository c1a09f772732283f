/*
 * Serializable settings for one LED widget: mode, speed, position, six colours, three sources with
 * RPM limits, alarm, text and name fields. Fields start with the initialisers shown; the
 * constructor then sets widgetMenu and, for menus 2 and 3, a starting mode.
 */
using System;
using System.Drawing;

namespace LibCynotro
{
    [Serializable]
    public class PhLedItem
    {
        public int widgetMode;
        /// <summary>
        /// The initialiser value is always overwritten, since the only constructor takes
        /// widgetMenu.
        /// </summary>
        public int widgetMenu = 1;
        public int widgetType = 1;
        public int index = 1;
        public bool isHour12;
        public int mode;
        public int modeItem;
        public int speed;
        public int position = 2;
        public bool isScroll;
        public Color color1 = Color.White;
        public Color color2 = Color.Black;
        public Color color3 = Color.Red;
        public Color color4 = Color.White;
        public Color color5 = Color.White;
        public Color color6 = Color.White;
        public int source1;
        public int source2;
        public int source3;
        public int maxRpm1;
        public int maxRpm2;
        public int maxRpm3;
        public string alarmValue = "";
        public int timeZone = -1;

        public bool isAlarm = true;
        public string text = "";

        public string gpu1 = "";
        public string gpu2 = "";
        public string gpu3 = "";
        public string fan1 = "";
        public string fan2 = "";
        public string fan3 = "";

        public PhLedItem(int widgetMenu)
        {
            this.widgetMenu = widgetMenu;
            // Menu 2 starts in mode 2 and menu 3 in mode 1; any other menu keeps mode at 0, the
            // field default.
            if (widgetMenu == 2)
            {
                this.mode = 2;
            }
            if(widgetMenu == 3)
            {
                this.mode = 1;
            }
        }
    }
}
