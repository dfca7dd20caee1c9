// Stand-in for the CAD host's runtime errors (Autodesk.AutoCAD.Runtime.Exception and ErrorStatus), written from
// the plug-in's callers. It is not the host's code.
namespace Autodesk.AutoCAD.Runtime
{
    public enum ErrorStatus
    {
        OK = 0,
        NotImplementedYet,
        InvalidInput,
        KeyNotFound,
        DuplicateKey,
        NullObjectId,
        WasErased,
        NotOpenForWrite,
        NoDatabase,
        FileNotFound,
        FilerError,
        InvalidDwgVersion,
        DwgNeedsRecovery,
        FileAccessErr,
        WrongObjectType,
        InvalidExtents,
        NotApplicable,
        NoActiveTransactions,
    }

    public partial class Exception : System.Exception
    {
        public Exception(ErrorStatus errorStatus) : base(errorStatus.ToString())
        {
            ErrorStatus = errorStatus;
        }

        public Exception(ErrorStatus errorStatus, string message) : base(message)
        {
            ErrorStatus = errorStatus;
        }

        public ErrorStatus ErrorStatus { get; }
    }
}
