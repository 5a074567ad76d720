global using DiagnosticLogger = DiagnosticLog;
using System;
using System.Collections.Generic;
using System.Text;
using ElroLio.AcyncPipes;
using ElroLio.IIMClean;
using FENLAVIA.DAD.DTObjects;

/// <summary>
/// The member names its callers reach DiagnosticLogger by, each forwarding to its DiagnosticLog
/// counterpart, so both name sets write into the same buffers.
/// </summary>
internal partial class DiagnosticLog
{
    // IMClean.CommandLog reads SummaryLog and ClearCommandLog replaces only Trace, so SummaryLog
    // is Trace; IMClean.TraceLog reads CommandLog2, the buffer with the "Trace Data" header.
    internal StringBuilder CommandLog2 => Commands;
    internal StringBuilder SummaryLog => Trace;
    internal StringBuilder DataLog => Responses;
    internal StringBuilder MainLog => Summary;
    internal StringBuilder TraceLog => Errors;

    internal void LogFunctionPropertyTrace(FunctionPropertyTrace function, PropertyTrace property) => LogPropertyTrace(function, property);
    // Twin call sites (BluetoothDeviceFinder.cs/DeviceFinder.cs, DeviceBridge.cs/PassThruInterop.cs) pair
    // LogFunctionStringTrace with LogFunctionMessage, which leaves LogFunctionText to the other.
    internal void LogFunctionStringTrace(FunctionPropertyTrace function, string message) => LogFunctionMessage(function, message);
    internal void LogFunctionMessageTrace(FunctionPropertyTrace function, string text) => LogFunctionText(function, text);
    internal void LogStringResponseTrace(FunctionPropertyTrace function, DT_IGenericResponse<string> response) => LogStringResponse(function, response);
    internal void LogSelfTestResponseTrace(FunctionPropertyTrace function, DT_IGenericResponse<DT_SelfTestRes> response) => LogSelfTestResponse(function, response);
    internal void LogDecimalResponseTrace(FunctionPropertyTrace function, GenericResponse<decimal> response) => LogDecimalResponse(function, response);
    internal void LogModuleResponseTrace(FunctionPropertyTrace function, DT_IMpr response) => LogEcuDataResponse(function, response);
    internal void LogByteArgumentsTrace(FunctionPropertyTrace function, byte mode, IList<byte> pids, IList<byte[]> ecus) => LogByteListTrace(function, mode, pids, ecus);
    internal void LogByteArrayArgumentsTrace(FunctionPropertyTrace function, byte mode, byte pid, IList<byte[]> ecus) => LogByteArrayListTrace(function, mode, pid, ecus);
    internal void LogStringMessage(ChannelKind channel, ProtocolConstants.StatusMapper.Phase phase, string message) => LogStringMessage(channel, (ProtocolConstants.ResultCodes.OperationKind)phase, message);
    internal void AppendSessionLogLine(string message) => WriteDebugEntry(message);
    internal string FormatHexBytes(byte[] data, uint length) => FormatHexDump(data, length);
    internal void AddAutoMapping(AutoMapping mapping) => AddMapping(mapping);
    internal void AddAttachedFile(string path) => RegisterFile(path);
    internal void BuildMainLog() => WriteSummary();
    internal string BuildReportHeader(StringBuilder details, string message, bool includeBanner) => BuildHeader(details, message, includeBanner);
    internal void ResetSession() => ResetAndClearFiles();
    internal void ResetSessionKeepingFiles() => ResetAndKeepFiles();
    internal void SaveAndArchiveLogs() => SaveLogArchives();
    internal void SendNotice(string title, string message) => LogMessage(title, message);
    internal void SendWarningWithSeverity(string title, string message, bool critical) => SendWarning(title, message, critical);
    internal void SendErrorWithException(string title, string message, Exception exception) => LogErrorMessage(title, message, exception);
    internal void SendPipeMessage(string title, string message, Exception exception, MessageType messageType) => SendPipeNotice(title, message, exception, messageType);
}
