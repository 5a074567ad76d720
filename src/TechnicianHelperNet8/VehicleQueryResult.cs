using System;
using System.Collections.Generic;

namespace TechnicianHelperNet8
{
    /// <summary>
    /// Everything the pre-test collects for one vehicle; Form1 fills it and PrintResults prints it.
    /// A null trouble-code list means the codes were not read.
    /// </summary>
    public class VehicleQueryResult
    {
        public DateTime dateTime;
        public bool openResult;
        public bool initResult;
        public string userVin;
        public decimal voltage;
        public string vin;
        public string protocol;
        public List<string> activeDtcs;
        public List<string> pendingDtcs;
        public List<string> permanentDtcs;
        public byte dtcCount;
        public bool mil;
        public ObdPidDecoder.S01Pid01 s01Pid01;
    }
}
