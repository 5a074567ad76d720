internal partial class ErrorMessages
{
    /// <summary>
    /// Every constant below except FormatExceptionMessage begins with this prefix.
    /// </summary>
    internal const string ErrorPrefix = "[Error] ";

    /// <summary>
    /// Messages that end in a colon and a space, or in "PID: ", are prefixes, and the text after
    /// them comes from the caller.
    /// </summary>
    internal const string UnknownProtocolError = "[Error] Add2Mapping Unknown Protocol Error: ";

    internal const string PidProtocolError = "[Error] Add2Mapping GetMultipleModePid Protocol Error: ";

    internal const string PidOffsetError = "[Error] Add2Mapping Datasize Less Than PIDDataOffset; Correct M/P. ";

    internal const string ModeOffsetError = "[Error] Error Identified; Datasize Less Than ModeOffset; ";

    internal const string PidUndefinedError = "[Error] PID Undefined in the Database PID: ";

    /// <summary>
    /// The braced words are literal text, not numbered format placeholders.
    /// </summary>
    internal const string DataMismatchError = "[Error] Data Missmatch, Check: {Variable PID}, {Incorrect PID Size}, PID: ";

    internal const string PidSizeUndeterminedError = "[Error] Failure to determine what the size of the PID should be. PID: ";

    internal const string RequestPidError = "[Error] Request Vehicle PID (PTWriteMsg) Returned Error: ";

    internal const string FormatExceptionMessage = "FormatException Thrown, Message: ";

    /// <summary>
    /// Ends in a semicolon, not a colon, and the message is complete as it stands.
    /// </summary>
    internal const string Obd2SystemNullError = "[Error] OBD2SYSTEM is Null; Autodetect Must Be Done;";

    internal const string UnsupportedProtocolError = "[Error] This function is not supported on this protocol.";
}
