using System.IO;
using System.Linq;
using CadBatchPrint.Core;
using Xunit;
using LicenseService = AcadPlotTools.LicenseService;

namespace CadBatchPrint.Tests
{
    public class LicenseTests
    {
        [Fact]
        public void FeatureIsRefusedWhenNoTokenIsStored()
        {
            // No token file is stored beside the log in the licence folder.
            string folder = LicenseService.GetDataDirectory();
            Assert.True(!Directory.Exists(folder) || Directory.GetFiles(folder).All(file => file == LicenseService.GetLogPath()));

            Assert.False(LicenseService.TryValidateLicense(LicenseService.AppName, out LicenseStatus status));
            Assert.False(status.IsValid);
            Assert.Empty(status.Features);
        }
    }
}
