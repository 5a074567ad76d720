/*
 * Holds one serializable mapping record (a six-byte key, a payload, mode and pid bytes, and three
 * flags) and turns it into an EcuData response through ToEcuData. The conversion copies the
 * payload and key into the response's byte lists and copies mode and pid. It then chooses a result
 * code from whether the payload is empty and from the IsValid flag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using ElroLio.IIMClean;
using FENLAVIA.DAD.Console;

namespace FENLAVIA.DAD.DTObjects
{
    [Serializable]
    partial class EcuMapping
    {
        bool isEnabled;
        byte[] key;
        byte[] payload;
        byte mode;
        byte pid;
        bool isValid;
        bool isLocked;

        internal bool IsEnabled
        {
            get { return isEnabled; }
            set { isEnabled = value; }
        }
        internal byte[] Key
        {
            get { return key; }
            set { key = value; }
        }
        internal byte[] Payload
        {
            get { return payload; }
            set { payload = value; }
        }
        internal byte Mode
        {
            get { return mode; }
            set { mode = value; }
        }
        internal byte Pid
        {
            get { return pid; }
            set { pid = value; }
        }
        internal bool IsValid
        {
            get { return isValid; }
            set { isValid = value; }
        }
        internal bool IsLocked
        {
            get { return isLocked; }
            set { isLocked = value; }
        }
        /// <summary>
        /// A fresh mapping has an empty payload, so calling ToEcuData on it reports NotFound.
        /// </summary>
        internal EcuMapping()
        {
            key = new byte[6];
            payload = new byte[0];
            mode = 0x00;
            pid = 0x00;
            isEnabled = false;
            isValid = false;
            isLocked = false;
        }
        internal EcuData ToEcuData()
        {
            EcuData rsp = new EcuData();
            // AddRange appends copies of the bytes, so later edits to the payload or key arrays do
            // not change the returned response.
            rsp.DataBytes.AddRange(payload);
            rsp.AddressBytes.AddRange(key);
            rsp.PID = pid;
            rsp.Mode = mode;
            // An empty payload takes precedence over IsValid: the response is NotFound whatever
            // that flag holds.
            if (payload.Count() == 0)
            {
                rsp.CommResult = DT_Com_Result.NotFound;
                return rsp;
            }


            if (isValid == false)
            {
                rsp.CommResult = DT_Com_Result.Success;
                return rsp;
            }
            else
            {
                rsp.CommResult = DT_Com_Result.InvalidLength;
                return rsp;
            }

        }

    }
}
