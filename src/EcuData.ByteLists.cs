/*
 * Exposes EcuData's data and address buffers as internal list properties that read and replace
 * those buffers directly.
 */
using System.Collections.Generic;
using System.ServiceModel;
using ElroLio.IIMClean;

internal partial class EcuData : DT_IECUData
{
    #region Public Members
    internal List<byte> DataBytes { get { return DataBuffer; } set { DataBuffer = value; } }
    internal List<byte> AddressBytes { get { return AddressBuffer; } set { AddressBuffer = value; } }
    #endregion
}
