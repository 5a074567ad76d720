using System;
using System.Collections.Generic;
using System.Threading;
using ElroLio.Caching;
using ElroLio.IIMClean;
using FENLAVIA.DAD;
using FENLAVIA.DAD.DTObjects;
using FENLAVIA.DAD.J2534.Objects;
using Xunit;

public class LibraryRulesTests
{
    /// <summary>
    /// A channel of the IsReady naming: it overrides IsReady, CreateMapping and the probe under
    /// PassThruChannel's name.
    /// </summary>
    private class NamedChannel : PassThruChannelBase
    {
        internal int Connects;

        internal override bool IsReady(bool flag)
        {
            Connects++;
            return flag;
        }

        internal override AutoMapping CreateMapping(int service, byte parameter, uint timeout)
        {
            return new AutoMapping();
        }

        protected internal override uint VerifyConnection()
        {
            return 7;
        }

        internal uint ProbeBy001Name()
        {
            return StartFilter();
        }

        /// <summary>
        /// The frames the next read returns, in place of the driver.
        /// </summary>
        internal PASSTHRU_MSG[] Frames;

        protected internal override uint ReadMessages(uint timeout)
        {
            Messages = Frames;
            return (uint)Frames.Length;
        }
    }

    [Fact]
    public void ChannelCallsByThe001NamesReachThe002Overrides()
    {
        NamedChannel channel = new NamedChannel();

        Assert.True(channel.TryConnect(true));
        Assert.False(channel.TryConnect(false));
        Assert.Equal(2, channel.Connects);
        Assert.NotNull(channel.MapMessage(1, 2, 3));
        Assert.Equal(7u, channel.ProbeBy001Name());
    }

    [Fact]
    public void BothPartsMapAStatusCodeToTheSameResult()
    {
        Assert.Equal(DT_Com_Result.Success, new J2534ResultAdapter(J2534_Error_Codes.STATUS_NOERROR).ComResult);
        Assert.Equal(new J2534Result(J2534Err.STATUS_NOERROR).ComResult, new J2534ResultAdapter(J2534_Error_Codes.STATUS_NOERROR).ComResult);
        Assert.Equal(new J2534Result(J2534Err.ERR_DEVICE_NOT_CONNECTED).ComResult, new J2534ResultAdapter(J2534_Error_Codes.ERR_DEVICE_NOT_CONNECTED).ComResult);
    }

    [Fact]
    public void AdapterMapsThreeCodesAndAbortsOnTheRest()
    {
        Assert.Equal(DT_Com_Result.InvalidProtocol, new J2534ResultAdapter(J2534_Error_Codes.ERR_INVALID_PROTOCOL_ID).ComResult);
        J2534ResultAdapter failure = new J2534ResultAdapter(J2534_Error_Codes.ERR_INVALID_FLAGS, "flags");

        Assert.Equal(DT_Com_Result.Abort, failure.ComResult);
        Assert.True(failure.IsFatal);
        Assert.Equal("flags", failure.LastError);
        Assert.False(new J2534ResultAdapter().IsFatal);
    }

    [Fact]
    public void BothPartsReportAnEmptyOrInvalidMappingAlike()
    {
        EcuMapping empty = new EcuMapping();
        EcuMapping invalid = new EcuMapping { Payload = new byte[] { 0x41 }, IsValid = true };

        Assert.Equal(empty.ToEcuData().CommResult, empty.CreateEcuData().CommResult);
        Assert.Equal(invalid.ToEcuData().CommResult, invalid.CreateEcuData().CommResult);
        Assert.NotEqual(DT_Com_Result.Success, invalid.ToEcuData().CommResult);
    }

    [Fact]
    public void AMappingWhereNoUnitAnsweredIsNotReportedAsSuccess()
    {
        AutoMapping silent = new AutoMapping(new List<byte[]> { new byte[] { 0x10 }, new byte[] { 0x18 } }, 1, 0);

        Assert.Equal(DT_Com_Result.NoResponse, silent.BuildComResponse().CommResult);
    }

    [Fact]
    public void AReadWithoutTheExpectedReplyIsReportedApartFromAMatch()
    {
        NamedChannel channel = new NamedChannel();
        PASSTHRU_MSG[] saved = AdapterSession.Instance.Messages;
        PASSTHRU_MSG[] frames = { new PASSTHRU_MSG(64), new PASSTHRU_MSG(64) };
        try
        {
            channel.Frames = frames;
            uint noMatch = channel.HasMatchingFrame(1, 10);
            frames[ConstantProvider.GetValue(1)].DataSize = 32;
            frames[ConstantProvider.GetValue(1)].Data[ConstantProvider.GetValue(5)] = (byte)ConstantProvider.GetValue(119);

            Assert.NotEqual(channel.HasMatchingFrame(1, 10), noMatch);
        }
        finally
        {
            AdapterSession.Instance.Messages = saved;
        }
    }

    private static readonly ManualResetEvent collected = new ManualResetEvent(false);

    private static void FailingHandler()
    {
        throw new InvalidOperationException("handler");
    }

    private static void SignallingHandler()
    {
        collected.Set();
    }

    [Fact]
    public void ACollectedHandlerThatThrowsLeavesTheNextOneRunning()
    {
        GCUtils.Collected += FailingHandler;
        GCUtils.Collected += SignallingHandler;
        try
        {
            GC.Collect();
            GC.WaitForPendingFinalizers();
            Assert.True(collected.WaitOne(10000));
        }
        finally
        {
            GCUtils.Collected -= FailingHandler;
            GCUtils.Collected -= SignallingHandler;
        }
    }
}
