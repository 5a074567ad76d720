/*
 * Turns raw OBD-II response bytes into typed result objects, with one decode method per service
 * and PID. Every result derives from PidDecodeBase and carries the service and PID numbers, a
 * description and the input array. Length problems and negative responses are reported through
 * errCode and errMessage instead of being thrown, so callers should check errCode before reading
 * the decoded fields. Bit-level fields rely on DtcCodec.ToBitArray and trouble-code lists on
 * DtcCodec.FormatDtcCode. Services 07 and 0A reuse the service 03 decoder with a different service
 * number.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace TechnicianHelperNet8
{
    /// <summary>
    /// Class to decode the raw bytes corresponding to standard OBD-II response PIDs
    /// </summary>
    public class ObdPidDecoder
    {        
        public class PidDecodeBase
        {
            /// <summary>
            /// None on success; any other value means the method returned early, the decoded fields
            /// were left at their defaults, and errMessage says why.
            /// </summary>
            public PidDecoderErrorCode errCode;
            public string errMessage;
            public byte serviceNum;
            public byte pidNum;
            public string description;
            /// <summary>
            /// Holds the same array passed to the decoder, not a copy.
            /// </summary>
            public byte[] rawData;
        }

        public enum PidDecoderErrorCode
        {
            None = 0,
            InvalidBytesCount = 102,
            OtherError = 999
        }

        // Service 1 (Powertrain diagnostic data) PID 1 (Monitors)
        public class S01Pid01 : PidDecodeBase
        {
            public bool mil;
            public byte dtcCount;
            public bool isDiesel;

            public bool componentsTestAvailable;
            public bool componentsTestComplete;
            public bool fuelSystemTestAvailable;
            public bool fuelSystemTestComplete;
            public bool misfireTestAvailable;
            public bool misfireTestComplete;
            public bool egrSystemTestAvailable;
            public bool egrSystemTestComplete;
            public bool oxygenSensorHeaterTestAvailable;
            public bool oxygenSensorHeaterTestComplete;
            public bool oxygenSensorTestAvailable;
            public bool oxygenSensorTestComplete;
            public bool acRefrigerantTestAvailable;
            public bool acRefrigerantTestComplete;
            public bool secondaryAirSystemTestAvailable;
            public bool secondaryAirSystemTestComplete;
            public bool evapSystemTestAvailable;
            public bool evapSystemTestComplete;
            public bool heatedCatalystTestAvailable;
            public bool heatedCatalystTestComplete;
            public bool catalystTestAvailable;
            public bool catalystTestComplete;

            public bool egrVvtSystemTestAvailable;
            public bool egrVvtSystemTestComplete;
            public bool pmFilterMonitoringTestAvailable;
            public bool pmFilterMonitoringTestComplete;
            public bool exhaustGasSensorTestAvailable;
            public bool exhaustGasSensorTestComplete;
            public bool boostPressureTestAvailable;
            public bool boostPressureTestComplete;
            public bool noxScrMonitorTestAvailable;
            public bool noxScrMonitorTestComplete;
            public bool nmhcCatalystTestAvailable;
            public bool nmhcCatalystTestComplete;
        }

        /// <summary>
        /// Needs exactly four bytes, A to D. A holds the lamp bit and the code count, B holds the
        /// common monitors and the diesel flag, and C and D hold the engine-specific monitors,
        /// whose meaning switches on that flag.
        /// </summary>
        public S01Pid01 DecodeS01Pid01(byte[] dataBytes)
        {
            S01Pid01 ret = new S01Pid01();
            ret.serviceNum = 1;
            ret.pidNum = 1;
            ret.rawData = dataBytes;
            ret.errCode = PidDecoderErrorCode.None;
            ret.description = "Monitor status since DTCs cleared";

            if (dataBytes.Length != 4)
            {
                ret.errCode = PidDecoderErrorCode.InvalidBytesCount;
                ret.errMessage = $"service {ret.serviceNum.ToString("X2")} pid {ret.pidNum.ToString("X2")} dataBytes length should be 4 not {dataBytes.Length}";
                return ret;
            }

            BitArray ba0 = DtcCodec.ToBitArray(dataBytes[0]),
                             ba1 = DtcCodec.ToBitArray(dataBytes[1]),
                             ba2 = DtcCodec.ToBitArray(dataBytes[2]),
                             ba3 = DtcCodec.ToBitArray(dataBytes[3]);

            // Bit 7 of byte A is the lamp flag and bits 0–6 are the code count: 0x83 gives mil
            // true and dtcCount 3.
            ret.mil = ba0[7];
            ret.dtcCount = (byte)(dataBytes[0] & 0b0111_1111);
            ret.isDiesel = ba1[3];

            ret.misfireTestAvailable = ba1[0];
            ret.fuelSystemTestAvailable = ba1[1];
            ret.componentsTestAvailable = ba1[2];
            // Completion bits are inverted: a set bit means the test has not finished, so a clear
            // bit reads as complete.
            ret.misfireTestComplete = !ba1[4];
            ret.fuelSystemTestComplete = !ba1[5];
            ret.componentsTestComplete = !ba1[6];

            // Byte C says which tests exist and byte D gives their status at the same bit
            // positions. The diesel layout leaves bits 2 and 4 unused, and the fields of whichever
            // layout is not chosen stay false.
            if (ret.isDiesel)
            {
                ret.nmhcCatalystTestAvailable = ba2[0];
                ret.noxScrMonitorTestAvailable = ba2[1];
                // reserved bit 2
                ret.boostPressureTestAvailable = ba2[3];
                // reserved bit 4
                ret.exhaustGasSensorTestAvailable = ba2[5];
                ret.pmFilterMonitoringTestAvailable = ba2[6];
                ret.egrVvtSystemTestAvailable = ba2[7];
                ret.nmhcCatalystTestComplete = !ba3[0];
                ret.noxScrMonitorTestComplete = !ba3[1];
                // reserved bit 2
                ret.boostPressureTestComplete = !ba3[3];
                // reserved bit 4
                ret.exhaustGasSensorTestComplete = !ba3[5];
                ret.pmFilterMonitoringTestComplete = !ba3[6];
                ret.egrVvtSystemTestComplete = !ba3[7];
            }
            else
            {
                ret.catalystTestAvailable = ba2[0];
                ret.heatedCatalystTestAvailable = ba2[1];
                ret.evapSystemTestAvailable = ba2[2];
                ret.secondaryAirSystemTestAvailable = ba2[3];
                ret.acRefrigerantTestAvailable = ba2[4];
                ret.oxygenSensorTestAvailable = ba2[5];
                ret.oxygenSensorHeaterTestAvailable = ba2[6];
                ret.egrSystemTestAvailable = ba2[7];
                ret.catalystTestComplete = !ba3[0];
                ret.heatedCatalystTestComplete = !ba3[1];
                ret.evapSystemTestComplete = !ba3[2];
                ret.secondaryAirSystemTestComplete = !ba3[3];
                ret.acRefrigerantTestComplete = !ba3[4];
                ret.oxygenSensorTestComplete = !ba3[5];
                ret.oxygenSensorHeaterTestComplete = !ba3[6];
                ret.egrSystemTestComplete = !ba3[7];
            }

            return ret;
        }

        /// <summary>
        /// dtcs holds the formatted codes in the order their pairs appear in the data.
        /// </summary>
        public class ObdDtcList : PidDecodeBase
        {
            public List<string> dtcs = new List<string>();
        }

        /// <summary>
        /// Shared by services 03, 07 and 0A. serviceNum only changes the reported number, and the
        /// description stays the same for all three. The input is read as two-byte code pairs,
        /// optionally preceded by one extra byte.
        /// </summary>
        public ObdDtcList DecodeS03(byte[] dataBytes, byte serviceNum = 3)
        {
            ObdDtcList ret = new ObdDtcList();
            ret.serviceNum = serviceNum;
            ret.pidNum = 0;
            ret.rawData = dataBytes;
            ret.errCode = PidDecoderErrorCode.None;

            ret.description = "Request trouble codes";

            if (dataBytes.Length == 0)
            {
                ret.errCode = PidDecoderErrorCode.InvalidBytesCount;
                ret.errMessage = $"service {ret.serviceNum.ToString("X2")} pid {ret.pidNum.ToString("X2")} dataBytes length should be >0 not {dataBytes.Length}";
                return ret;
            }

            // A leading 0x7F is taken as a negative response and reported as OtherError with an
            // empty list.
            if (dataBytes[0] == 0x7F)
            {
                ret.errCode = PidDecoderErrorCode.OtherError;
                ret.errMessage = $"service {ret.serviceNum.ToString("X2")} pid {ret.pidNum.ToString("X2")} first byte 0x7F";
                return ret;
            }

            // An all-zero payload means no stored codes, so an empty list is returned with no
            // error.
            if (dataBytes.All(a => a == 0x00))
            {
                return ret; // no dtcs found
            }

            // With an odd length the pairs start at index 1, and Length / 2 still keeps every read
            // in bounds: the five bytes 02 01 33 00 00 give the pairs (01,33) and (00,00).
            int pairCount = dataBytes.Length / 2;

            int offset = 0;
            if (dataBytes.Length % 2 == 1) // if it's an odd amount, skip the first byte.
            {
                offset = 1;
            }

            for (int i = 0; i < pairCount; i++)
            {
                byte b0 = dataBytes[offset + 2 * i],
                              b1 = dataBytes[offset + (2 * i) + 1];

                // All-zero pairs are treated as padding and dropped, so the example above yields
                // only P0133.
                if (b0 != 0 || b1 != 0)
                {
                    string dtc = DtcCodec.FormatDtcCode(b0, b1);
                    ret.dtcs.Add(dtc);
                }
            }

            return ret;
        }

        /// <summary>
        /// Same decoding as service 03; only serviceNum is reported as 7.
        /// </summary>
        public ObdDtcList DecodeS07(byte[] dataBytes)
        {
            return DecodeS03(dataBytes, 7);
        }

        public ObdDtcList DecodeS0A(byte[] dataBytes)
        {
            return DecodeS03(dataBytes, 10);
        }

        public class SPidGenericString : PidDecodeBase
        {
            public string val;
        }

        /// <summary>
        /// Builds the VIN from every byte at or above 0x20, so control and padding bytes are
        /// removed wherever they occur, not only at the ends. No length check is made beyond
        /// requiring at least one byte.
        /// </summary>
        public SPidGenericString DecodeS09Pid02(byte[] dataBytes)
        {
            SPidGenericString ret = new SPidGenericString();
            ret.serviceNum = 9;
            ret.pidNum = 2;
            ret.rawData = dataBytes;
            ret.errCode = PidDecoderErrorCode.None;
            ret.description = "Vehicle Identification Number";

            if (dataBytes.Length == 0)
            {
                ret.errCode = PidDecoderErrorCode.InvalidBytesCount;
                ret.errMessage = $"service {ret.serviceNum.ToString("X2")} pid {ret.pidNum.ToString("X2")} dataBytes length should be >0 not {dataBytes.Length}";
                return ret;
            }

            byte[] bytes = dataBytes.Where(a => a >= 0x20).ToArray(); // skip non printable

            // Encoding.ASCII turns any byte above 0x7F into '?'.
            ret.val = Encoding.ASCII.GetString(bytes);

            return ret;
        }

        public class S09Pid04 : PidDecodeBase
        {
            public List<string> calibrationIds = new List<string>();
        }

        /// <summary>
        /// Splits the data into 16-byte blocks, one calibration id per block. Bytes past the last
        /// full block are ignored, so 20 bytes yield one id, and fewer than 16 bytes yield an empty
        /// list with errCode still None.
        /// </summary>
        public S09Pid04 DecodeS09Pid04(byte[] dataBytes)
        {
            S09Pid04 ret = new S09Pid04();
            ret.serviceNum = 9;
            ret.pidNum = 4;
            ret.rawData = dataBytes;
            ret.errCode = PidDecoderErrorCode.None;
            ret.description = "Calibration Identifications";

            if (dataBytes.Length == 0)
            {
                ret.errCode = PidDecoderErrorCode.InvalidBytesCount;
                ret.errMessage = $"service {ret.serviceNum.ToString("X2")} pid {ret.pidNum.ToString("X2")} dataBytes length should be >0 not {dataBytes.Length}";
                return ret;
            }

            int iterations = dataBytes.Length / 16;

            for (int i = 0; i < iterations; i++)
            {
                byte[] bytes = new byte[16];
                Buffer.BlockCopy(dataBytes, 16 * i, bytes, 0, 16);

                // Null padding is removed from every position in the block, not only from the end.
                byte[] asciiBytes = bytes.Where(a => a != 0x00).ToArray(); // skip null bytes

                // A block that fails to decode is left out, and the loop continues with the next
                // block.
                try
                {
                    ret.calibrationIds.Add(Encoding.ASCII.GetString(asciiBytes));
                }
                catch
                {
                }
            }

            return ret;
        }
    }
}
