// Namespaces that files of the later version import but that hold nothing in this source; declared
// empty so those imports resolve.
namespace CadBatchPrint.Core.Pdf { }
namespace CadBatchPrint.Core.Workbench { }
namespace CadBatchPrint.Core.Tasks { }
namespace CadBatchPrint.Core.Layouts { }
namespace CadBatchPrint.Interop { }
