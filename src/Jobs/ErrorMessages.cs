namespace Brarovia.Core.Jobs;

/// <summary>
/// Turns the exceptions the engine throws into the two strings a job ever shows the user:
/// what happened in plain language, and the technical detail for the inspector pane.
/// Anything unrecognized falls through to a generic line — the raw message still
/// reaches <c>Detail</c>, which means <c>Describe</c> itself never throws.
/// </summary>
public static class ErrorMessages
{
    /// <summary>
    /// These are Win32 error codes wrapped as HRESULTs, matched against IOException.HResult.
    /// </summary>
    const int ErrorDiskFull = unchecked((int)0x80070070);           // ERROR_DISK_FULL
    const int ErrorHandleDiskFull = unchecked((int)0x80070027);     // ERROR_HANDLE_DISK_FULL
    const int ErrorSharingViolation = unchecked((int)0x80070020);   // ERROR_SHARING_VIOLATION
    const int ErrorLockViolation = unchecked((int)0x80070021);      // ERROR_LOCK_VIOLATION

    /// <summary>
    /// Arm order matters. FileNotFound, DirectoryNotFound and PathTooLong derive from IOException
    /// and must precede the IOException arms, and the bare IOException arm must come after the
    /// HResult-filtered ones.
    /// </summary>
    public static (string Message, string Detail) Describe(Exception ex) => ex switch
    {
        UserFacingException u => (u.Message, u.Detail),
        FileNotFoundException => ("The file was moved or deleted before it could be processed.", ex.Message),
        DirectoryNotFoundException => ("The folder no longer exists.", ex.Message),
        UnauthorizedAccessException => ("Windows denied access. Choose an output folder you can write to in Settings.", ex.Message),
        PathTooLongException => ("The path is too long for this operation.", ex.Message),
        IOException io when io.HResult is ErrorHandleDiskFull or ErrorDiskFull
            => ("Not enough free disk space for the output file.", ex.Message),
        IOException io when io.HResult is ErrorSharingViolation or ErrorLockViolation
            => ("Another program is using the file. Close it and retry.", ex.Message),
        IOException => ("Could not read or write the file.", ex.Message),
        _ => ("Something went wrong while processing this file.", ex.ToString())
    };
}
