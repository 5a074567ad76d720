using System;
using ElroLio.IIMClean;
using FENLAVIA.DAD.J2534.Objects;

namespace FENLAVIA.DAD.SystemObjects
{
    [Serializable]
    class DTSysReqLogObj
    {
        internal DateTime Timestamp { get; private set; }
        internal PASSTHRU_MSG Message { get; private set; }

        public DTSysReqLogObj(PASSTHRU_MSG req)
        {
            // Local clock when this log entry is built, not a time reported by the adapter.
            Timestamp = DateTime.Now;
            Message = req;
        }
    }

    [Serializable]
    class DTSysRespLogObj
    {
        internal DateTime Timestamp { get; private set; }
        internal PASSTHRU_MSG Message { get; private set; }
        public DTSysRespLogObj(PASSTHRU_MSG resp)
        {
            Timestamp = DateTime.Now;
            Message = resp;
        }
    }
}
