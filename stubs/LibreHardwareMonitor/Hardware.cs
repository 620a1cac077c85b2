// Stand-in for LibreHardwareMonitorLib (namespace LibreHardwareMonitor.Hardware), which no
// registry serves here. It holds only the members ElneTix calls. It reads no sensor driver, so
// Computer.Open finds no hardware and every list stays empty.
using System.Collections.Generic;

namespace LibreHardwareMonitor.Hardware
{
    public enum HardwareType
    {
        Cpu
    }

    public enum SensorType
    {
        Clock,
        Power
    }

    public interface ISensor
    {
        SensorType SensorType { get; }
        string Name { get; }
        float? Value { get; }
    }

    public interface IHardware
    {
        HardwareType HardwareType { get; }
        string Name { get; }
        ISensor[] Sensors { get; }
        void Update();
    }

    public class Computer
    {
        private readonly List<IHardware> _hardware = new List<IHardware>();

        public bool IsCpuEnabled { get; set; }

        public IList<IHardware> Hardware
        {
            get { return _hardware; }
        }

        /// <summary>Finds the enabled hardware; without a sensor driver there is none.</summary>
        public void Open()
        {
            _hardware.Clear();
        }

        public void Close()
        {
            _hardware.Clear();
        }
    }
}
