// Stand-in for the CAD host's runtime errors (Autodesk.AutoCAD.Runtime.Exception and ErrorStatus), written from
// the plug-in's callers. It is not the host's code.
namespace Autodesk.AutoCAD.Runtime
{
    public enum ErrorStatus
    {
        OK = 0,
        InvalidInput,
        KeyNotFound,
        DuplicateKey,
        NullObjectId,
        WasErased,
        NotOpenForWrite,
        NoDatabase,
        FileNotFound,
        InvalidDwgVersion,
        DwgNeedsRecovery,
        WrongObjectType,
        InvalidExtents,
        NotApplicable,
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
