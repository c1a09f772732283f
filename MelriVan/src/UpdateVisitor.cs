/*
 * Refreshes LibreHardwareMonitor readings: the computer traverses its hardware, and each item
 * updates and then recursively visits its sub-hardware. Sensors and parameters are ignored.
 */
using LibreHardwareMonitor.Hardware;

namespace MelriVan
{
    public class UpdateVisitor : IVisitor
    {
        public void VisitComputer(IComputer computer)
        {
            computer.Traverse(this);
        }

        public void VisitHardware(IHardware hardware)
        {
            hardware.Update();
            foreach (IHardware subHardware in hardware.SubHardware)
            {
                subHardware.Accept(this);
            }
        }

        public void VisitSensor(ISensor sensor)
        {
        }

        public void VisitParameter(IParameter parameter)
        {
        }
    }
}
