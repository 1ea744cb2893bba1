using System;

namespace CloudConnector.App_Code.BusinessClasses
{
    /// <summary>
    /// One row of the PBM's CSV export: a normal RLU reading, or a Bact and Chemi Tox measurement
    /// with its blank and reference values and the INHIB % computed from them.
    /// </summary>
    public class PBMData
    {
        public DateTime dateTime { get; set; }
        public string normalRLU { get; set; }
        public string bactToxBlank { get; set; }
        public string bactToxRef { get; set; }
        public string bactToxMeasurement { get; set; }
        public string bactToxInhib { get; set; }
        public string chemToxBlank { get; set; }
        public string chemToxRef { get; set; }
        public string chemToxMeasurement { get; set; }
        public string chemToxInhib { get; set; }
    }
}
