/*
 * Collects diagnostic text in memory during an adapter session, then writes it to disk as nested
 * AES-256 zip archives and announces the result over named pipes. Callers reach the single shared
 * instance through Instance and feed it through the Log and Write methods. Those methods stamp
 * each entry with milliseconds since the static startTime and append it to the Commands, Trace or
 * Responses builders. SendPipeNotice and SendMessageToPipe push a message to a listening process
 * and also record it in Errors. SaveLogArchives calls WriteSummary to merge Responses, Errors and
 * the decoded registered files into Summary, writes every buffer to a file, zips each file, nests
 * those five zips in one uniquely named archive, deletes the intermediates and hands the archive
 * path to a background worker that notifies the driver pipe.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading;
using Ionic.Zip;
using ElroLio.AcyncPipes;
using ElroLio.IIMClean;
using FENLAVIA.DAD;
using FENLAVIA.DAD.DTObjects;
using FENLAVIA.DAD.DBHelper;
using DT.HDiag.MainFrame;
using FENLAVIA.DAD.J2534.Objects;
using FENLAVIA.DAD.IMc.Objects;
using DT.IMcDriver;

internal partial class DiagnosticLog
{
    /// <summary>
    /// The password given to every zip that SaveLogArchives builds, the five inner ones and the
    /// outer one alike.
    /// </summary>
    private readonly string archivePassword;
    /// <summary>
    /// Root for all plain and archived log files; SaveLogArchives creates it if absent, and
    /// DeleteOldLogs removes matching files in it.
    /// </summary>
    private readonly string logsFolder = Path.Combine(Util.GetProgramDataFolder, "Logs");
    /// <summary>
    /// Shared tail of the five inner archive names, which makes each of those names constant text.
    /// </summary>
    private const string DllVersionTag = "DAD_DLL_VERSION_5.0.0";
    private readonly string errorLogName = Constants.ErrorLogName;
    private readonly string traceLogName = Constants.TraceLogName;
    private readonly string adapterLogName = Constants.AdapterLogName;
    private readonly string serialDataLogName = Constants.SerialDataLogName;
    private readonly string pidCalLogName = Constants.PIDCalLogName;
    /// <summary>
    /// Inner archive names never vary, so each save deletes any leftover of the same name before
    /// recreating it.
    /// </summary>
    private readonly string traceArchiveName = $"DTrace.{DllVersionTag}";
    private readonly string errorArchiveName = $"DError.{DllVersionTag}";
    private readonly string adapterArchiveName = $"DAdLog.{DllVersionTag}";
    private readonly string serialDataArchiveName = $"DSDLog.{DllVersionTag}";
    private readonly string pidCalArchiveName = $"DPCLog.{DllVersionTag}";
    /// <summary>
    /// Computed once per instance from a new GUID, so every outer archive from this instance ends
    /// with the same suffix while the parts placed before it vary per save.
    /// </summary>
    private readonly string archiveSuffix = $"-{Guid.NewGuid()}.dad";
    private readonly string logFilePattern = "dadlog*.dad";
    private List<string> reservedFiles = null;
    /// <summary>
    /// Static, so it is shared with any other instance; every timestamp written by
    /// WriteMessageLine, LogStringMessage, WriteDriverEntry and WriteDebugEntry is milliseconds
    /// since this value.
    /// </summary>
    private static DateTime startTime;
    /// <summary>
    /// Paths registered through RegisterFile; WriteSummary decodes each into Summary and
    /// SaveLogArchives also stores each in the summary zip. Kept by ResetAndKeepFiles, emptied by a
    /// full reset.
    /// </summary>
    private List<string> attachedFiles;
    /// <summary>
    /// True after a full reset until the first Commands entry is written, so one header line
    /// precedes the Commands entries of a session.
    /// </summary>
    private bool headerPending;
    /// <summary>
    /// Serialized by BinarySerializer into the file at errorLogName when archives are saved;
    /// replaced with an empty list on a full reset.
    /// </summary>
    private List<AutoMapping> mappings = new List<AutoMapping>();
    /// <summary>
    /// Channel labels, filled from the ChannelKind names in the constructor and chosen per entry by
    /// channel.
    /// </summary>
    private string primaryLabel;
    private string secondaryLabel;
    private string tertiaryLabel;
    /// <summary>
    /// Column separator for the comma-separated lines in Commands, Responses and Errors.
    /// </summary>
    private const string Separator = ",";
    /// <summary>
    /// Created eagerly when the class is first used; Instance re-creates it only if it is null.
    /// </summary>
    private static DiagnosticLog instance = new DiagnosticLog();

    /// <summary>
    /// The buffers exist from the start; the channel labels are the names of the channel kinds.
    /// </summary>
    private DiagnosticLog()
    {
        primaryLabel = ChannelKind.Primary.ToString();
        secondaryLabel = ChannelKind.Secondary.ToString();
        tertiaryLabel = ChannelKind.Tertiary.ToString();
        // Runs with keepFiles false, so the attached-file list, the clock and the header flag also
        // start fresh.
        Reset();
    }

    /// <summary>
    /// The constructor is private, so every caller reaches the shared logger through this getter.
    /// </summary>
    internal static DiagnosticLog Instance
    {
        get
        {
            if (instance == null)
            {
                instance = new DiagnosticLog();
            }
            return instance;
        }
    }

    /// <summary>
    /// Represents trace property enumeration for trace functions
    /// </summary>
    internal enum FunctionPropertyTrace
    {
        /// <summary>
        /// Member names are written verbatim through ToString into Responses entries, so renaming
        /// one changes the log text; the explicit numbers keep each value fixed if members are
        /// reordered.
        /// </summary>
        Initialize = 0,
        Close = 1,
        GetFirmwareVersion = 2,
        GetModePID = 3,
        GetMultiplePIDs = 4,
        GetSerialNumber = 5,
        GetVoltage = 6,
        MaxWaitTime = 7,
        OBDProtocol = 8,
        OBDProtocolAttemptOrder = 9,
        Port = 10,
        Reset = 11,
        ExtendedSelfTest = 12,
        SelfTest = 13,
        SerialDataLog = 14,
        VendorLog = 15,
        ClearLogs = 16,
        Open = 17,
        DTClose = 18,
        _StartTimer = 19,
        _StopTimer = 20,
        GetDeviceType = 21,
        Notification = 22,
        GetDevices = 23,
        RebootIMClean = 24,
        PowerDownImclean = 25,
        GetSupportedProducts = 26,
        GetVoltageDLC = 27,
        ClearCommandLog = 28,
        CommandLog = 29,
        TraceDataLog = 30,
        CA_Reset = 31,
        BetaFirmwareLog = 32,
        PropertyTrace = 33
    }

    /// <summary>
    /// Written by name after the function name and a dot, for example Port.Get.
    /// </summary>
    internal enum PropertyTrace
    {
        Get = 0,
        Set = 1
    }

    /// <summary>
    /// The label lookups test only Primary and Secondary and treat every other value as Tertiary.
    /// </summary>
    internal enum ChannelKind { Primary, Secondary, Tertiary }

    /// <summary>
    /// Setters are private, so only Reset swaps the builders; callers can still append to the
    /// returned builders directly.
    /// </summary>
    internal StringBuilder Summary
    {
        get { return summary; }
        private set { summary = value; }
    }

    internal StringBuilder Commands
    {
        get { return commands; }
        private set { commands = value; }
    }

    internal StringBuilder Trace
    {
        get { return trace; }
        private set { trace = value; }
    }

    internal StringBuilder Responses
    {
        get { return responses; }
        private set { responses = value; }
    }

    internal StringBuilder Errors
    {
        get { return errors; }
        private set { errors = value; }
    }

    /// <summary>
    /// A full Reset replaces all five builders, while ResetAndKeepFiles replaces only trace.
    /// </summary>
    private StringBuilder summary;
    private StringBuilder commands;
    private StringBuilder trace;
    private StringBuilder responses;
    private StringBuilder errors;
    /// <summary>
    /// XOR key that DecodeEventData applies cyclically to each stored event in a registered log
    /// file.
    /// </summary>
    private readonly byte[] logKey = Encoding.ASCII.GetBytes("LOG_KEY_PLACEHOLDER");

    #region Functions

    #region Member Functions

    /// <summary>
    /// Adds a path at most once; Contains compares strings exactly, so one file spelled two
    /// different ways is added twice.
    /// </summary>
    internal void RegisterFile(string path)
    {
        if (attachedFiles.Contains(path))
        {
            return;
        }

        attachedFiles.Add(path);
    }

    /// <summary>
    /// Full reset: empties attached files, replaces every buffer and mappings, restarts the clock
    /// and re-arms the Commands header.
    /// </summary>
    internal void ResetAndClearFiles()
    {
        Reset();
    }

    /// <summary>
    /// Partial reset: replaces only the Trace buffer; attached files, the other buffers, mappings,
    /// the clock and the header flag carry over.
    /// </summary>
    internal void ResetAndKeepFiles()
    {
        Reset(keepFiles: true);
    }

    /// <summary>
    /// Ensures logsFolder exists, then removes old logs; DeleteOldLogs swallows its own failures,
    /// so only directory creation can throw here.
    /// </summary>
    private void PrepareLogFolder()
    {
        if (!Directory.Exists(logsFolder))
        {
            Directory.CreateDirectory(logsFolder);
        }

        DeleteOldLogs();
    }

    private void Reset(bool keepFiles = false)
    {
        // Created on the first call, from the constructor, and kept afterwards, so later resets
        // clear the same list rather than replace it.
        if (attachedFiles == null)
        {
            attachedFiles = new List<string>();
        }

        // The early return skips the full reset below, so startTime and headerPending keep their
        // values.
        if (keepFiles)
        {
            Trace = new StringBuilder();
            return;
        }

        attachedFiles.Clear();
        Summary = new StringBuilder();
        Commands = new StringBuilder();
        Responses = new StringBuilder();
        Errors = new StringBuilder();
        Trace = new StringBuilder();
        // New entries are timed from here, so timestamps restart near zero after each full reset.
        startTime = DateTime.Now;
        headerPending = true;
        mappings = new List<AutoMapping>();
    }

    private void DeleteOldLogs()
    {
        try
        {
            DirectoryInfo directory = new DirectoryInfo(logsFolder);
            // The pattern is a table string followed by logFilePattern; any exception, such as a
            // locked file, is discarded so callers carry on.
            directory.DeleteFiles(StringTable.bup(17609) + logFilePattern, true);
        }
        catch (Exception)
        {
            // ignored
        }
    }

    private void RestartClock()
    {
        // Sets only the shared clock, so later timestamps count from now while existing entries
        // keep their values.
        startTime = DateTime.Now;
    }

    internal void AddMapping(AutoMapping mapping)
    {
        // No duplicate check; the whole list is serialized as it stands on save.
        mappings.Add(mapping);
    }

    internal void SaveLogArchives()
    {
        try
        {
            // Without a serial number nothing is archived: the method returns before touching the
            // disk or sending anything.
            if (AdapterSession.Instance.SerialNumber == null)
            {
                return;
            }

            // The outer archive name joins this fresh GUID, the Base64 UTF-8 form of the current
            // UTC time text (with '_' for '/', which would name a folder), Util.LOG_EXTENSION and
            // the per-instance archiveSuffix, so each save gets a distinct name.
            string archiveId = Guid.NewGuid().ToString();
            string folder = logsFolder;
            // If the folder cannot be created, SendWarning raises a critical popup and the save is
            // abandoned; the warning also lands in Errors.
            if (!Directory.Exists(folder))
            {
                try
                {
                    Directory.CreateDirectory(folder);
                }
                catch (Exception)
                {
                    Instance.SendWarning("Failed Archiving Logs", "Unable to create directory for archiving", true);
                    return;
                }
            }

            // Each buffer gets its own plain file: mappings go to the errorLogName file, Summary
            // to traceLogName, Commands to adapterLogName, Responses to serialDataLogName and
            // Errors to pidCalLogName.
            string mappingsFile = Path.Combine(folder, errorLogName);
            string summaryFile = Path.Combine(folder, traceLogName);
            string commandsFile = Path.Combine(folder, adapterLogName);
            string responsesFile = Path.Combine(folder, serialDataLogName);
            string errorsFile = Path.Combine(folder, pidCalLogName);

            // FileMode.CreateNew throws IOException when the file exists, so leftovers from an
            // earlier failed save must be deleted first.
            if (File.Exists(mappingsFile))
            {
                File.Delete(mappingsFile);
            }

            if (File.Exists(summaryFile))
            {
                File.Delete(summaryFile);
            }

            if (File.Exists(commandsFile))
            {
                File.Delete(commandsFile);
            }

            if (File.Exists(responsesFile))
            {
                File.Delete(responsesFile);
            }

            if (File.Exists(errorsFile))
            {
                File.Delete(errorsFile);
            }

            using (BinaryWriter mappingsWriter = new BinaryWriter(File.Open(mappingsFile, FileMode.CreateNew)))
            {
                // Mappings are written as the raw serialized bytes, with no length prefix added
                // here.
                mappingsWriter.Write(BinarySerializer.SerializeToBytes(mappings));
                mappingsWriter.Close();
            }

            using (StreamWriter summaryWriter = new StreamWriter(File.Open(summaryFile, FileMode.CreateNew)))
            {
                // WriteSummary must run first because it rebuilds Summary from Responses, Errors
                // and the attached files; Summary keeps that content after the save.
                WriteSummary();
                summaryWriter.Write(Summary.ToString());
            }

            using (StreamWriter commandsWriter = new StreamWriter(File.Open(commandsFile, FileMode.CreateNew)))
            {
                commandsWriter.Write(Commands);
                commandsWriter.Close();
            }

            using (StreamWriter responsesWriter = new StreamWriter(File.Open(responsesFile, FileMode.CreateNew)))
            {
                responsesWriter.Write(Responses);
                responsesWriter.Close();
            }

            using (StreamWriter errorsWriter = new StreamWriter(File.Open(errorsFile, FileMode.CreateNew)))
            {
                errorsWriter.Write(Errors);
                errorsWriter.Close();
            }

            string traceArchive = Path.Combine(folder, traceArchiveName);
            string errorArchive = Path.Combine(folder, errorArchiveName);
            string adapterArchive = Path.Combine(folder, adapterArchiveName);
            string serialDataArchive = Path.Combine(folder, serialDataArchiveName);
            string pidCalArchive = Path.Combine(folder, pidCalArchiveName);

            // FileMode.CreateNew is not involved here, but ZipFile.Save targets these fixed names,
            // so old copies are cleared the same way.
            if (File.Exists(traceArchive))
            {
                File.Delete(traceArchive);
            }

            if (File.Exists(errorArchive))
            {
                File.Delete(errorArchive);
            }

            if (File.Exists(adapterArchive))
            {
                File.Delete(adapterArchive);
            }

            if (File.Exists(serialDataArchive))
            {
                File.Delete(serialDataArchive);
            }

            if (File.Exists(pidCalArchive))
            {
                File.Delete(pidCalArchive);
            }

            using (ZipFile traceZip = new ZipFile())
            {
                // Each inner zip holds one plain file at the archive root, because the directory
                // path is empty. It uses WinZip AES-256 with archivePassword and stamps the entry
                // with the current time.
                traceZip.CompressionLevel = Ionic.Zlib.CompressionLevel.Default;
                traceZip.Encryption = EncryptionAlgorithm.WinZipAes256;
                traceZip.Password = archivePassword;
                traceZip.AddFile(mappingsFile, string.Empty).LastModified = DateTime.Now;
                traceZip.Save(traceArchive);
            }

            using (ZipFile errorZip = new ZipFile())
            {
                errorZip.CompressionLevel = Ionic.Zlib.CompressionLevel.Default;
                errorZip.Encryption = EncryptionAlgorithm.WinZipAes256;
                errorZip.Password = archivePassword;
                errorZip.AddFile(summaryFile, string.Empty).LastModified = DateTime.Now;
                // Attached files join the summary file in this zip at the root, keeping their own
                // timestamps.
                foreach (string item in attachedFiles)
                {
                    errorZip.AddFile(item, string.Empty);
                }
                errorZip.Save(errorArchive);
            }

            using (ZipFile adapterZip = new ZipFile())
            {
                adapterZip.CompressionLevel = Ionic.Zlib.CompressionLevel.Default;
                adapterZip.Encryption = EncryptionAlgorithm.WinZipAes256;
                adapterZip.Password = archivePassword;
                adapterZip.AddFile(commandsFile, string.Empty).LastModified = DateTime.Now;
                adapterZip.Save(adapterArchive);
            }

            using (ZipFile serialDataZip = new ZipFile())
            {
                serialDataZip.CompressionLevel = Ionic.Zlib.CompressionLevel.Default;
                serialDataZip.Encryption = EncryptionAlgorithm.WinZipAes256;
                serialDataZip.Password = archivePassword;
                serialDataZip.AddFile(responsesFile, string.Empty).LastModified = DateTime.Now;
                serialDataZip.Save(serialDataArchive);
            }

            using (ZipFile pidCalZip = new ZipFile())
            {
                pidCalZip.CompressionLevel = Ionic.Zlib.CompressionLevel.Default;
                pidCalZip.Encryption = EncryptionAlgorithm.WinZipAes256;
                pidCalZip.Password = archivePassword;
                pidCalZip.AddFile(errorsFile, string.Empty).LastModified = DateTime.Now;
                pidCalZip.Save(pidCalArchive);
            }

            string archiveFile = Path.Combine(folder, archiveId + "-" + Convert.ToBase64String(Encoding.UTF8.GetBytes(DateTime.Now.ToUniversalTime().ToString())).Replace('/', '_') + Util.LOG_EXTENSION + archiveSuffix);
            // The GUID makes a clash unlikely, but a file with that name is still removed before
            // saving.
            if (File.Exists(archiveFile))
            {
                File.Delete(archiveFile);
            }

            // The outer zip nests the five already encrypted inner zips and encrypts them again
            // with the same password.
            using (ZipFile archiveZip = new ZipFile())
            {
                archiveZip.CompressionLevel = Ionic.Zlib.CompressionLevel.Default;
                archiveZip.Encryption = EncryptionAlgorithm.WinZipAes256;
                archiveZip.Password = archivePassword;
                archiveZip.AddFile(traceArchive, string.Empty).LastModified = DateTime.Now;
                archiveZip.AddFile(errorArchive, string.Empty).LastModified = DateTime.Now;
                archiveZip.AddFile(adapterArchive, string.Empty).LastModified = DateTime.Now;
                archiveZip.AddFile(serialDataArchive, string.Empty).LastModified = DateTime.Now;
                archiveZip.AddFile(pidCalArchive, string.Empty).LastModified = DateTime.Now;
                archiveZip.Save(archiveFile);
            }

            // Plain files and inner zips are deleted only after the outer archive is saved; a
            // failure before this point leaves them on disk until the next save's pre-deletes
            // remove them.
            if (File.Exists(mappingsFile))
            {
                File.Delete(mappingsFile);
            }

            if (File.Exists(summaryFile))
            {
                File.Delete(summaryFile);
            }

            if (File.Exists(commandsFile))
            {
                File.Delete(commandsFile);
            }

            if (File.Exists(responsesFile))
            {
                File.Delete(responsesFile);
            }

            if (File.Exists(errorsFile))
            {
                File.Delete(errorsFile);
            }

            if (File.Exists(traceArchive))
            {
                File.Delete(traceArchive);
            }

            if (File.Exists(errorArchive))
            {
                File.Delete(errorArchive);
            }

            if (File.Exists(adapterArchive))
            {
                File.Delete(adapterArchive);
            }

            if (File.Exists(serialDataArchive))
            {
                File.Delete(serialDataArchive);
            }

            if (File.Exists(pidCalArchive))
            {
                File.Delete(pidCalArchive);
            }

            // Session values are read here on the calling thread; the background worker does the
            // pipe wait, so this method does not block on it.
            SendArchiveNotice(archiveFile, AdapterSession.Instance.SerialNumber, AdapterSession.Instance.isEnabled, AdapterSession.Instance.DllPath);
        }
        catch (Exception ex)
        {
            // Any failure above ends here; LogErrorMessage may wait up to five seconds for the
            // logger pipe and also records the failure in Errors.
            Instance.LogErrorMessage("Failed Archiving Logs", StringTable.bup(16830) + ex.Message, ex);
        }
    }

    private void SendArchiveNotice(string archiveFile, string serialNumber, bool isEnabled, string dllPath)
    {
        BackgroundWorker worker = new BackgroundWorker
        {
            WorkerReportsProgress = true
        };

        worker.DoWork += OnSendArchiveNotice;
        // The argument order (path, serial, enabled flag, DLL path) must match the indexes
        // OnSendArchiveNotice unpacks; the work runs on a thread-pool thread.
        worker.RunWorkerAsync(new object[] { archiveFile, serialNumber, isEnabled, dllPath });
    }

    private void OnSendArchiveNotice(object sender, DoWorkEventArgs e)
    {
        string archiveFile = (string)((object[])e.Argument)[0];
        string serialNumber = (string)((object[])e.Argument)[1];
        bool isEnabled = (bool)((object[])e.Argument)[2];
        string dllPath = (string)((object[])e.Argument)[3];
        NamedPipeStreamClient namedPipeStreamClient = new NamedPipeStreamClient("IIMCS_IMCDRIVER_PIPE");
        // Polls every 10 ms for up to five seconds; if the pipe never connects, the notice is
        // dropped without any error or log entry.
        DateTime start = DateTime.Now;

        while (true)
        {
            DateTime now = DateTime.Now;
            TimeSpan timeSpan = new TimeSpan(now.Ticks - start.Ticks);
            if (timeSpan.TotalSeconds >= 5.0)
            {
                break;
            }

            Thread.Sleep(10);
            if (namedPipeStreamClient.IsConnected)
            {
                DTMessage notice = new DTMessage(MessageType.CON_SUCCESS_LOG_FILE);
                // Joins the serial number, the literal |1|DC_ and the session status code, which
                // is read at send time on the worker thread. For example, serial ABC and status
                // text 3 give ABC|1|DC_3.
                notice.SerialNumber = serialNumber + "|1|DC_" + AdapterSession.Instance.StatusCode.ToString();
                notice.IsConnected = isEnabled;
                notice.WarningTitle = string.Empty;
                notice.SystemFile = archiveFile;
                notice.ExtraPayLoad = dllPath;
                namedPipeStreamClient.SendMessage(MessageSerializers.SerializeMessage(notice));
                // After one send the gate is closed and the client disconnected, then the loop
                // ends.
                namedPipeStreamClient.ConnectGate.Close();
                namedPipeStreamClient.Disconnect();
                break;
            }
        }
    }

    internal void LogRawBytes(ChannelKind channel, uint operation, byte[] data)
    {
        // The uint is cast to OperationKind without a range check, so any numeric value reaches
        // GetVersionText.
        WriteMessageLine(channel, (ProtocolConstants.ResultCodes.OperationKind)operation, data);
    }

    internal void LogPassThruMessage(ChannelKind channel, uint operation, PASSTHRU_MSG message)
    {
        LogPassThruFrame(channel, (ProtocolConstants.ResultCodes.OperationKind)operation, message);
    }

    internal void LogPassThruFrame(ChannelKind channel, ProtocolConstants.ResultCodes.OperationKind operation, PASSTHRU_MSG message)
    {
        // Copies only the first DataSize bytes of message.Data; a DataSize larger than the Data
        // array throws IndexOutOfRangeException.
        byte[] data = new byte[(int)message.DataSize];
        for (int i = 0; i < data.Length; i++)
        {
            data[i] = message.Data[i];
        }

        WriteMessageLine(channel, operation, data);
    }

    internal void WriteMessageLine(ChannelKind channel, ProtocolConstants.ResultCodes.OperationKind operation, byte[] data)
    {
        StringBuilder stringBuilder = new StringBuilder();
        // Elapsed milliseconds since the shared startTime, truncated to int; an entry 1.25 s after
        // a reset starts with 1250. Fields are split by Util.sys_NewLine, not by Separator.
        stringBuilder.Append(((int)new TimeSpan(DateTime.Now.Ticks - startTime.Ticks).TotalMilliseconds).ToString());
        stringBuilder.Append(Util.sys_NewLine);
        // Primary maps to primaryLabel, Secondary to secondaryLabel, and any other value,
        // including an out-of-range cast, to tertiaryLabel.
        stringBuilder.Append((channel == ChannelKind.Primary) ? primaryLabel : ((channel != ChannelKind.Secondary) ? tertiaryLabel : secondaryLabel));
        stringBuilder.Append(Util.sys_NewLine);
        stringBuilder.Append(PassThruInterop.GetVersionText((uint)operation));
        stringBuilder.Append(Util.sys_NewLine);
        int i;
        for (i = 0; i < data.Length; i++)
        {
            byte b = data[i];
            // Format X gives uppercase hex without padding, so 0x0A prints as A and 0xFF as FF; a
            // table string follows each byte.
            stringBuilder.Append(b.ToString("X"));
            stringBuilder.Append(StringTable.bup(22427));
        }

        // The first entry after a full reset writes the header once and clears the flag, which
        // LogStringMessage shares.
        if (headerPending)
        {
            headerPending = false;
            Commands.AppendLine(StringTable.bup(22371));
        }

        // Byte entries go to both Commands and Trace; Trace is the one buffer ResetAndKeepFiles
        // replaces.
        Commands.AppendLine(stringBuilder.ToString());
        Trace.AppendLine(stringBuilder.ToString());
    }

    internal void LogStringMessage(ChannelKind channel, ProtocolConstants.ResultCodes.OperationKind operation, string message)
    {
        StringBuilder stringBuilder = new StringBuilder();
        stringBuilder.Append(((int)new TimeSpan(DateTime.Now.Ticks - startTime.Ticks).TotalMilliseconds).ToString());
        stringBuilder.Append(Util.sys_NewLine);
        stringBuilder.Append((channel == ChannelKind.Primary) ? primaryLabel : ((channel != ChannelKind.Secondary) ? tertiaryLabel : secondaryLabel));
        stringBuilder.Append(Util.sys_NewLine);
        stringBuilder.Append(PassThruInterop.GetVersionText((uint)operation));
        stringBuilder.Append(Util.sys_NewLine);
        stringBuilder.Append(message);
        // Shares headerPending with WriteMessageLine, so whichever method writes first after a
        // reset supplies the header; this one spells it out with two leading empty columns.
        if (headerPending)
        {
            headerPending = false;
            string header = $"{Separator}{Separator}Clock Ticks{Separator}Source{Separator}Type{Separator}Function/Property{Separator}Trace Data";
            Commands.AppendLine(header);
        }

        // String entries go to Commands only, never Trace.
        Commands.AppendLine(stringBuilder.ToString());
    }

    private void WriteDriverEntry(string message)
    {
        StringBuilder stringBuilder = new StringBuilder();
        stringBuilder.Append(((int)new TimeSpan(DateTime.Now.Ticks - startTime.Ticks).TotalMilliseconds).ToString());
        stringBuilder.Append(Separator);
        stringBuilder.Append("IM Clean Driver");
        stringBuilder.Append(Separator);
        // Two separators leave the third column empty, giving lines such as 1250,IM Clean
        // Driver,,Initialize.
        stringBuilder.Append(Separator);
        stringBuilder.Append(message);
        Responses.AppendLine(stringBuilder.ToString());
    }

    internal void WriteDebugEntry(string message)
    {
        StringBuilder stringBuilder = new StringBuilder();
        stringBuilder.Append(((int)new TimeSpan(DateTime.Now.Ticks - startTime.Ticks).TotalMilliseconds).ToString());
        stringBuilder.Append(Separator);
        // Same layout and target buffer as WriteDriverEntry; only the source column differs.
        stringBuilder.Append("Vendor DLL");
        stringBuilder.Append(Separator);
        stringBuilder.Append(Separator);
        stringBuilder.Append(message);
        Responses.AppendLine(stringBuilder.ToString());
    }

    internal void LogStringListTrace(FunctionPropertyTrace function, PropertyTrace property, IList<string> values)
    {
        StringBuilder stringBuilder = new StringBuilder();
        if (values != null)
        {
            foreach (string item in values)
            {
                // Each item is wrapped in ItemString tags and followed by a space; a null item
                // becomes empty tags.
                stringBuilder.Append("<ItemString>" + item + "</ItemString>");
                stringBuilder.Append(" ");
            }

            // The trailing space is dropped only when something was appended; items A and B give
            // <ItemString>A</ItemString> <ItemString>B</ItemString>.
            if (values.Count > 0)
            {
                stringBuilder.Remove(stringBuilder.Length - 1, 1);
            }
        }
        else
        {
            stringBuilder.Append("<NULL>");
        }

        // Always ends with a space, so an empty list with Port and Get yields Port.Get= followed
        // by a space.
        WriteDriverEntry(function.ToString() + "." + property.ToString() + "=" + stringBuilder + " ");
    }

    internal void LogByteArrayListTrace(FunctionPropertyTrace function, byte mode, byte channel, IList<byte[]> patterns)
    {
        StringBuilder stringBuilder = new StringBuilder();
        if (patterns != null)
        {
            foreach (byte[] item in patterns)
            {
                // Each item must be non-null. Zero length prints a marker, and one or two bytes
                // print as unpadded hex in angle brackets. Longer items print nothing but still
                // add the separating space.
                if (item.Length == 0)
                {
                    stringBuilder.Append("<INVALID LENGTH>");
                }
                else if (item.Length == 1)
                {
                    stringBuilder.Append("<" + item[0].ToString("X") + ">");
                }
                else if (item.Length == 2)
                {
                    string[] parts = new string[5]
                    {
                        "<",
                        item[0].ToString("X"),
                        ",",
                        item[1].ToString("X"),
                        ">"
                    };
                    stringBuilder.Append(string.Concat(parts));
                }

                stringBuilder.Append(" ");
            }

            if (patterns.Count > 0)
            {
                stringBuilder.Remove(stringBuilder.Length - 1, 1);
            }
        }
        else
        {
            stringBuilder.Append("<NULL>");
        }

        // Mode and channel are already hex strings, so the X format in {2} leaves them unchanged;
        // GetModePID, mode 1, channel 0x0A and patterns [7E] and [7E, 08] give
        // GetModePID.1(<A>,<7E> <7E,8>).
        WriteDriverEntry(string.Format("{0}.{1}(<{2:X}>,{3})", function.ToString(), mode.ToString("X"), channel.ToString("X"), stringBuilder.ToString()));
    }

    internal void LogByteListTrace(FunctionPropertyTrace function, byte channel, IList<byte> values, IList<byte[]> patterns)
    {
        StringBuilder valuesText = new StringBuilder();
        StringBuilder patternsText = new StringBuilder();
        if (values != null)
        {
            foreach (byte item in values)
            {
                // Values print as unpadded hex separated by single spaces; 0x01 and 0x0C give 1 C.
                valuesText.Append(item.ToString("X"));
                valuesText.Append(" ");
            }

            if (values.Count > 0)
            {
                valuesText.Remove(valuesText.Length - 1, 1);
            }
        }
        else
        {
            valuesText.Append("<NULL>");
        }

        if (patterns != null)
        {
            foreach (byte[] pattern in patterns)
            {
                // Patterns follow the same length rules as in LogByteArrayListTrace.
                if (pattern.Length == 0)
                {
                    patternsText.Append("<INVALID LENGTH>");
                }
                else if (pattern.Length == 1)
                {
                    patternsText.Append("<" + pattern[0].ToString("X") + ">");
                }
                else if (pattern.Length == 2)
                {
                    string[] parts = new string[5]
                    {
                        "<",
                        pattern[0].ToString("X"),
                        ",",
                        pattern[1].ToString("X"),
                        ">"
                    };
                    patternsText.Append(string.Concat(parts));
                }

                patternsText.Append(" ");
            }

            if (patterns.Count > 0)
            {
                patternsText.Remove(patternsText.Length - 1, 1);
            }
        }
        else
        {
            patternsText.Append("<NULL>");
        }

        // Channel 0x0A, values 1 and 0C and one pattern [7E] give Name.A(<1 C>,<7E>); a null list
        // prints <NULL> in its place.
        WriteDriverEntry(string.Format("{0}.{1}(<{2}>,{3})", function.ToString(), channel.ToString("X"), valuesText.ToString(), patternsText.ToString()));
    }

    internal void LogFunctionTrace(FunctionPropertyTrace function)
    {
        WriteDriverEntry(function.ToString());
    }

    internal void LogPropertyTrace(FunctionPropertyTrace function, PropertyTrace property)
    {
        WriteDriverEntry(function.ToString() + "." + property.ToString());
    }

    internal void LogPropertyValueTrace(FunctionPropertyTrace function, PropertyTrace property, string value)
    {
        string[] parts = new string[6]
        {
            function.ToString(),
            ".",
            property.ToString(),
            ": ",
            value,
            StringTable.bup(26962)
        };
        // string.Concat treats a null value as empty, so the entry still ends with the table
        // string.
        WriteDriverEntry(string.Concat(parts));
    }

    internal void LogFunctionMessage(FunctionPropertyTrace function, string message)
    {
        // Produces the function name, the word Response and the message, followed by a table
        // string.
        WriteDriverEntry(function.ToString() + " Response: " + message + StringTable.bup(26986));
    }

    internal void LogStringResponse(FunctionPropertyTrace function, DT_IGenericResponse<string> response)
    {
        string[] value = new string[5]
        {
            function.ToString(),
            "; CommResult=",
            response.CommResult.ToString(),
            ", Data=",
            response.Data
        };
        // A null Data prints nothing after Data= because string.Concat treats null as empty.
        WriteDriverEntry(string.Concat(value));
    }

    internal void LogSelfTestResponse(FunctionPropertyTrace function, DT_IGenericResponse<DT_SelfTestRes> response)
    {
        // Unlike the string variant, Data is converted with ToString, so a null Data throws
        // NullReferenceException.
        string[] value = new string[5]
        {
            function.ToString(),
            "; CommResult=",
            response.CommResult.ToString(),
            ", Data=",
            response.Data.ToString()
        };
        WriteDriverEntry(string.Concat(value));
    }

    internal void LogFunctionText(FunctionPropertyTrace function, string text)
    {
        WriteDriverEntry(function.ToString() + ": " + text);
    }

    internal void LogDecimalResponse(FunctionPropertyTrace function, GenericResponse<decimal> response)
    {
        // Labels any decimal as a voltage level, whatever function is passed.
        WriteDriverEntry(function.ToString() + ": Voltage Level = " + response.Data.ToString());
    }

    internal void LogEcuDataResponse(FunctionPropertyTrace function, DT_IMpr response)
    {
        int num = 0;
        StringBuilder stringBuilder = new StringBuilder();

        // A null Data array writes one short entry with CommResult and Data: Null, and nothing
        // else.
        if (response.Data == null)
        {
            WriteDriverEntry(function.ToString() + "; CommResult: " + response.CommResult.ToString() + "; Data: Null");
            return;
        }

        // num advances with i, so entries are numbered from 0; each element of Data must be
        // non-null.
        for (int i = 0; i < response.Data.Length; num++, i++)
        {
            DT_IECUData ecuData = response.Data[i];
            StringBuilder patternText = new StringBuilder();

            if (ecuData.Data != null)
            {
                for (int j = 0; j < ecuData.Data.Length; j++)
                {
                    // Each byte prints as two-digit uppercase hex followed by a comma and space;
                    // Trim later removes only the final space, so address [7E, 08] gives 7E, 08,
                    // with the trailing comma kept.
                    patternText.Append(ecuData.Data[j].ToString("X2") + ", ");
                }
            }

            StringBuilder addressText = new StringBuilder();

            if (ecuData.Address != null)
            {
                for (int k = 0; k < ecuData.Address.Length; k++)
                {
                    addressText.Append(ecuData.Address[k].ToString("X2") + ", ");
                }
            }

            stringBuilder.Append(num + ") OBD Address: " + addressText.ToString().Trim() + "; Pattern: " + patternText.ToString().Trim());
            // Line breaks go between entries, not after the last one.
            if (i + 1 == response.Data.Length)
            {
                continue;
            }

            stringBuilder.Append(Environment.NewLine);
        }

        // The whole list goes out as one multi-line Responses entry, headed by the array length
        // and two blank lines.
        WriteDriverEntry(function.ToString() + "; CommResult: " + response.CommResult.ToString() + "; Data: Refer to Mpr data below: Length=" + response.Data.Length + Environment.NewLine + Environment.NewLine + "ECU Data:" + Environment.NewLine + stringBuilder + StringTable.bup(27571));
    }

    internal string FormatHexDump(byte[] data, uint length)
    {
        long count = 0L;
        StringBuilder stringBuilder = new StringBuilder();
        for (int i = 0; i < data.Length; i++)
        {
            byte b = data[i];
            // Bytes are taken while count <= length. With length 2 over the five bytes AA BB CC DD
            // EE, counts 0, 1 and 2 pass, so AA BB CC plus a trailing space is returned; shorter
            // data is returned whole.
            if (count <= length)
            {
                stringBuilder.Append(b.ToString("X2") + " ");
                count++;
                continue;
            }

            break;
        }

        return stringBuilder.ToString();
    }

    internal string BuildHeader(StringBuilder details, string message, bool includeBanner = true)
    {
        string title = string.Empty;
        string deviceLine = string.Empty;
        StringBuilder stringBuilder = new StringBuilder();
        title = "IMCLEAN DRIVER EXCEPTION REPORT";
        // The device line stays empty unless an entry assembly exists and PassThruLoader has a
        // selected device.
        if (Assembly.GetEntryAssembly() != null)
        {
            if (PassThruLoader.Instance.SelectedDevice != null)
            {
                deviceLine = PassThruLoader.Instance.SelectedDevice.displayName.ToString();
            }
        }

        stringBuilder.AppendLine(title);
        stringBuilder.AppendLine(deviceLine);

        // With the banner, details sit between table-string rule lines after two blank lines;
        // without it, a single blank line precedes the details.
        if (includeBanner)
        {
            stringBuilder.AppendLine();
            stringBuilder.AppendLine();
            stringBuilder.AppendLine(StringTable.bup(26017));
            stringBuilder.AppendLine(StringTable.bup(25975));
            stringBuilder.AppendLine(StringTable.bup(26017));
            stringBuilder.AppendLine();
            stringBuilder.Append(details.ToString());
            stringBuilder.AppendLine();
            stringBuilder.AppendLine(StringTable.bup(26017));
        }
        else
        {
            stringBuilder.AppendLine();
            stringBuilder.Append(details.ToString());
        }

        return stringBuilder.ToString();
    }

    internal void WriteSummary()
    {
        // Clears and rebuilds Summary on each call, so repeated calls do not duplicate content.
        this.Summary.Clear();
        string title = "ElroLio DIAGNOSTIC LOG FILE";
        string deviceLine = string.Empty;
        if (Assembly.GetEntryAssembly() != null)
        {
            if (PassThruLoader.Instance.SelectedDevice != null)
            {
                deviceLine = PassThruLoader.Instance.SelectedDevice.displayName.ToString();
            }
        }

        this.Summary.AppendLine(title);
        this.Summary.AppendLine(deviceLine);
        this.Summary.AppendLine(string.Empty);
        this.Summary.AppendLine(string.Empty);
        // Responses and then Errors are copied in, each framed by table strings.
        this.Summary.AppendLine(StringTable.bup(26323));
        this.Summary.AppendLine(StringTable.bup(26268));
        this.Summary.AppendLine(StringTable.bup(26323));
        this.Summary.AppendLine(string.Empty);
        this.Summary.Append(this.Responses.ToString());
        this.Summary.AppendLine(string.Empty);
        this.Summary.AppendLine(StringTable.bup(26323));
        this.Summary.AppendLine(StringTable.bup(26285));
        this.Summary.AppendLine(StringTable.bup(26323));
        this.Summary.AppendLine(string.Empty);
        this.Summary.Append(this.Errors.ToString());
        this.Summary.AppendLine(string.Empty);
        this.Summary.AppendLine(StringTable.bup(26323));
        this.Summary.AppendLine(string.Empty);
        // Each attached file is copied to the temp folder under a name made from the current tick
        // count, decoded from that copy and then deleted.
        if (this.attachedFiles.Count > 0)
        {
            try
            {
                foreach (string file in this.attachedFiles)
                {
                    // A failure on one file, such as a missing path or an unreadable record, is
                    // swallowed so the remaining files are still read; that file's header line has
                    // already been appended by then.
                    try
                    {
                        this.Summary.AppendLine();
                        this.Summary.AppendLine();
                        this.Summary.AppendLine("<TarceLogs-File>" + file);
                        string tempCopy = Path.Combine(Path.GetTempPath(), DateTime.Now.Ticks.ToString());
                        File.Copy(file, tempCopy);
                        this.Summary.Append(this.ReadEncodedLogFile(tempCopy));
                        File.Delete(tempCopy);
                    }
                    catch
                    {
                    }
                }
                // Closing lines follow the file list once the loop ends.
                this.Summary.AppendLine();
                this.Summary.AppendLine(StringTable.bup(26405));
                this.Summary.AppendLine();
            }
            catch (Exception)
            {
                //  ignored
            }
        }
    }

    internal void LogMessage(string title, string message)
    {
        // Passes no exception, so this becomes a WARNING pipe message plus an Errors line.
        LogErrorMessage(title, message, null);
    }

    internal void SendWarning(string title, string message, bool critical)
    {
        // critical selects CRITICAL_POPUP_WARN, otherwise WARNING; either way the caller may wait
        // up to five seconds in SendPipeNotice.
        if (critical)
        {
            SendPipeNotice(title, message, null, MessageType.CRITICAL_POPUP_WARN);
        }
        else
        {
            SendPipeNotice(title, message, null, MessageType.WARNING);
        }
    }

    internal void LogErrorMessage(string title, string message, Exception exception)
    {
        // Always uses WARNING, whether or not an exception is given.
        SendPipeNotice(title, message, exception, MessageType.WARNING);
    }

    internal void SendPipeNotice(string title, string message, Exception exception, MessageType messageType)
    {
        TimeSpan timeSpan = default;
        NamedPipeStreamClient namedPipeStreamClient = new NamedPipeStreamClient("IIMCS_LOGGER_PIPE");
        DateTime start = DateTime.Now;
        // Blocks the calling thread, polling every 10 ms for up to five seconds for the logger
        // pipe; if the pipe never connects, the message is dropped silently.
        while (true)
        {
            DateTime now = DateTime.Now;
            timeSpan = new TimeSpan(now.Ticks - start.Ticks);
            if (timeSpan.TotalSeconds >= 5.0)
            {
                break;
            }

            Thread.Sleep(10);
            if (!namedPipeStreamClient.IsConnected)
            {
                continue;
            }

            if (exception == null)
            {
                namedPipeStreamClient.SendMessage(MessageSerializers.SerializeMessage(new DTMessage(messageType)
                {
                    WarningTitle = title,
                    WarningMsg = message
                }));
            }
            else
            {
                // Only the exception's Message travels, in ExtraPayLoad.
                namedPipeStreamClient.SendMessage(MessageSerializers.SerializeMessage(new DTMessage(messageType)
                {
                    WarningTitle = title,
                    WarningMsg = message,
                    ExtraPayLoad = exception.Message
                }));
            }

            namedPipeStreamClient.ConnectGate.Close();
            namedPipeStreamClient.Disconnect();
            break;
        }

        // The Errors line is written whether or not the pipe send happened: the time, the
        // separator, the title and the message, plus the exception message when one is given.
        if (exception == null)
        {
            string[] line = new string[5]
            {
                DateTime.Now.ToString(),
                Separator,
                title,
                ": ",
                message
            };
            Errors.AppendLine(string.Concat(line));
            return;
        }
        string[] parts = new string[7]
        {
            DateTime.Now.ToString(),
            Separator,
            title,
            ": ",
            message,
            ": ",
            exception.Message
        };
        Errors.AppendLine(string.Concat(parts));
    }

    internal void SendMessageToPipe(string title, string message)
    {
        TimeSpan timeSpan = default;
        NamedPipeStreamClient namedPipeStreamClient = new NamedPipeStreamClient("IIMCS_TRACE_PIPE");
        DateTime start = DateTime.Now;
        // Same five-second polling at 10 ms intervals as SendPipeNotice, but on the trace pipe
        // with a TRACE message.
        while (true)
        {
            DateTime now = DateTime.Now;
            timeSpan = new TimeSpan(now.Ticks - start.Ticks);
            if (timeSpan.TotalSeconds >= 5.0)
            {
                break;
            }

            Thread.Sleep(10);
            if (namedPipeStreamClient.IsConnected)
            {
                DTMessage notice = new DTMessage(MessageType.TRACE);
                notice.WarningTitle = title;
                notice.WarningMsg = message;
                namedPipeStreamClient.SendMessage(MessageSerializers.SerializeMessage(notice));
                namedPipeStreamClient.ConnectGate.Close();
                namedPipeStreamClient.Disconnect();
                break;
            }
        }

        // Trace messages are recorded in Errors, not Trace, whether or not they were delivered.
        string[] parts = new string[5]
        {
            DateTime.Now.ToString(),
            Separator,
            title,
            ": ",
            message
        };
        Errors.AppendLine(string.Concat(parts));
    }

    internal string ReadEncodedLogFile(string path)
    {
        byte[] eventData;
        BinaryReader reader = new BinaryReader(File.Open(path, FileMode.Open, FileAccess.Read), Encoding.Unicode);
        StringBuilder stringBuilder = new StringBuilder();
        // Each record is ASCII decimal length digits, an escape byte (27), then that many
        // XOR-encoded bytes; records repeat until the file ends.
        while (reader.PeekChar() != -1)
        {
            int length = 0;
            byte[] lengthBytes = new byte[7];
            int index = 0;
            bool lengthRead = false;
            while (true)
            {
                byte b = reader.ReadByte();
                // CR or LF among the length bytes is skipped; if it is the last byte, the text
                // decoded so far is returned.
                if (b == 13 || b == 10)
                {
                    if (reader.PeekChar() != -1)
                    {
                        continue;
                    }

                    reader.Close();
                    return stringBuilder.ToString();
                }

                if (b != 27)
                {
                    // lengthBytes starts zeroed, so += simply stores the digit byte.
                    lengthBytes[index] += b;
                    index++;
                }
                else
                {
                    try
                    {
                        // If the collected bytes do not parse as an integer, every remaining byte
                        // is appended undecoded as a char and the method returns.
                        length = Convert.ToInt32(Encoding.ASCII.GetString(lengthBytes));
                    }
                    catch (Exception)
                    {
                        while (reader.PeekChar() != -1)
                        {
                            stringBuilder.Append((char)reader.ReadByte());
                        }

                        reader.Close();
                        return stringBuilder.ToString();
                    }

                    lengthRead = true;
                    break;
                }

                // Six non-escape bytes without an escape stop the read with lengthRead still
                // false, so lengths above six digits end decoding.
                if (index > 5)
                {
                    break;
                }
            }

            if (!lengthRead)
            {
                reader.Close();
                return stringBuilder.ToString();
            }

            // A record that ends before length bytes are read makes ReadByte throw
            // EndOfStreamException, which WriteSummary's per-file catch absorbs.
            eventData = new byte[length];
            int position = 0;
            while (position < length)
            {
                eventData[position] = reader.ReadByte();
                // A CR followed by an LF that would land at position 2 or later is collapsed, so
                // the pair counts as one byte of length; stored bytes a, b, CR, LF, c with length
                // 4 yield a, b, LF, c. This happens before decoding.
                if (eventData[position] == 10 && position > 1 && eventData[position - 1] == 13)
                {
                    eventData[position - 1] = eventData[position];
                    continue;
                }

                position++;
            }

            // Decoded bytes become text through Encoding.Default, and a LF ends each record.
            stringBuilder.Append(Encoding.Default.GetString(DecodeEventData(eventData, length), 0, length));
            stringBuilder.Append(Encoding.Default.GetString(new byte[1] { 10 }));
        }

        reader.Close();
        return stringBuilder.ToString();
    }

    private byte[] DecodeEventData(byte[] data, long length)
    {
        byte[] decoded = new byte[data.Length];

        // XORs byte i with logKey[i % key length], restarting the key at each record; since XOR
        // undoes itself, the same step would also encode.
        for (int i = 0; i != length; i++)
        {
            decoded[i] = data[i];
            decoded[i] ^= logKey[i % logKey.Length];
        }

        return decoded;
    }
    #endregion

    #endregion
}
