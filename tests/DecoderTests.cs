using TechnicianHelperNet8;
using Xunit;

public class DecoderTests
{
    private readonly ObdPidDecoder decoder = new ObdPidDecoder();

    [Fact]
    public void FormatDtcCodePacksCategoryAndDigits()
    {
        Assert.Equal("P0133", DtcCodec.FormatDtcCode(0x01, 0x33));
        Assert.Equal("C1234", DtcCodec.FormatDtcCode(0x52, 0x34));
        Assert.Equal("B2A0F", DtcCodec.FormatDtcCode(0xAA, 0x0F));
        Assert.Equal("U3FFF", DtcCodec.FormatDtcCode(0xFF, 0xFF));
    }

    [Fact]
    public void MonitorStatusReadsMilCountAndInvertedCompletionBits()
    {
        ObdPidDecoder.S01Pid01 status = decoder.DecodeS01Pid01(new byte[] { 0x83, 0x07, 0xE5, 0x00 });

        Assert.Equal(ObdPidDecoder.PidDecoderErrorCode.None, status.errCode);
        Assert.True(status.mil);
        Assert.Equal(3, status.dtcCount);
        Assert.False(status.isDiesel);
        Assert.True(status.misfireTestAvailable && status.misfireTestComplete);
        Assert.True(status.catalystTestAvailable && status.catalystTestComplete);
        Assert.True(status.evapSystemTestAvailable);
    }

    [Fact]
    public void MonitorStatusUsesTheCompressionLayoutForDiesel()
    {
        ObdPidDecoder.S01Pid01 status = decoder.DecodeS01Pid01(new byte[] { 0x00, 0x08, 0x01, 0x01 });

        Assert.True(status.isDiesel);
        Assert.True(status.nmhcCatalystTestAvailable);
        Assert.False(status.nmhcCatalystTestComplete);
        Assert.False(status.catalystTestAvailable);
    }

    [Fact]
    public void MonitorStatusRejectsAWrongByteCount()
    {
        ObdPidDecoder.S01Pid01 status = decoder.DecodeS01Pid01(new byte[] { 0x41, 0x01, 0x00, 0x00, 0x00 });

        Assert.Equal(ObdPidDecoder.PidDecoderErrorCode.InvalidBytesCount, status.errCode);
    }

    [Fact]
    public void TroubleCodeListsSkipTheCountByteAndDropZeroPairs()
    {
        ObdPidDecoder.ObdDtcList stored = decoder.DecodeS03(new byte[] { 0x02, 0x01, 0x33, 0x00, 0x00, 0xC1, 0x00 });

        Assert.Equal(ObdPidDecoder.PidDecoderErrorCode.None, stored.errCode);
        Assert.Equal(new[] { "P0133", "U0100" }, stored.dtcs);
        Assert.Empty(decoder.DecodeS07(new byte[] { 0x00, 0x00 }).dtcs);
    }

    [Fact]
    public void TroubleCodeListsReportEmptyInputAndNegativeReplies()
    {
        Assert.Equal(ObdPidDecoder.PidDecoderErrorCode.InvalidBytesCount, decoder.DecodeS0A(new byte[0]).errCode);
        Assert.Equal(ObdPidDecoder.PidDecoderErrorCode.OtherError, decoder.DecodeS03(new byte[] { 0x7F, 0x03, 0x11 }).errCode);
    }

    [Fact]
    public void VinDropsUnprintableBytes()
    {
        ObdPidDecoder.SPidGenericString vin = decoder.DecodeS09Pid02(new byte[] { 0x01, 0x31, 0x46, 0x54 });

        Assert.Equal("1FT", vin.val);
        Assert.Equal(ObdPidDecoder.PidDecoderErrorCode.InvalidBytesCount, decoder.DecodeS09Pid02(new byte[0]).errCode);
    }
}
