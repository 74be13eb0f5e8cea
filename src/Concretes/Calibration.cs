/*
 * Calibration data as a small object graph: a Calibration owns instrument identity and flow
 * settings, and each class exposes PropertyChanged. Data file headers carry it, and the audit
 * tests track edits anywhere inside it.
 */
using System.ComponentModel;

namespace ApexZDriver.v200.Concretes
{
    public class Calibration : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        public InstrumentParam InstrumentParam { get; set; }
        public FlowParam FlowParam { get; set; }
    }

    public class InstrumentParam : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        public string Model { get; set; }
        public uint SerialNumber { get; set; }
    }

    public class FlowParam : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        public float FlowRate { get; set; }
        public string FlowRateUnits { get; set; }
    }
}
