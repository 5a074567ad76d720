/*
 * Same shape as DTSysReqLogObj: a serializable entry stamping a PASSTHRU_MSG with DateTime.Now at
 * construction.
 */
using System;
using FENLAVIA.DAD.J2534.Objects;

namespace FENLAVIA.DAD.SystemObjects
{

    [Serializable]
    class DTSysRespLogObj
    {
        public DTSysRespLogObj(PASSTHRU_MSG msgObj)
        {
            Timestamp = DateTime.Now;
            Message = msgObj;
        }

        internal DateTime Timestamp { get; private set; }
        internal PASSTHRU_MSG Message { get; private set; }
    }
}
