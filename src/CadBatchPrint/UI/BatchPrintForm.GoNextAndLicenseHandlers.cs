/*
 * Handles the form's next-step command and its license activation and refresh buttons. The next
 * step does nothing while a batch runs, advances an active folder review, and logs and stops when
 * no source is pending; otherwise it resumes automatic folder printing or starts a review. Both
 * license handlers disable the license buttons while awaiting the license service, then update the
 * license display and show its result.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using CadBatchPrint.Core;

namespace CadBatchPrint.UI
{
    public partial class BatchPrintForm : Form
    {
        private async Task GoNextButton_Click()
        {
            if (_batchRunning)
                return;
            if (_folderReviewActive)
            {
                ReviewNextFolderFile();
                return;
            }
            // A source is pending when its status is neither the completed nor the submitted
            // value, so a list holding only those statuses never restarts.
            if (!_workbenchSources.Any(source => source.State.Status != "完成" && source.State.Status != "已提交"))
            {
                Log("文件列表已全部完成；如需重打，请右键选择具体文件重新核对。");
                return;
            }
            if (_resumeFolderAutomatically)
                await RunAutomaticFolderPrint();
            else
                StartFolderReview(null);
        }

        private async void BtnActivateLicense_Click(object sender, EventArgs e)
        {
            // Whitespace-only input counts as empty, and no service call is made.
            if (string.IsNullOrWhiteSpace(_txtLicensePhone.Text) || string.IsNullOrWhiteSpace(_txtLicenseSerial.Text))
            {
                MessageBox.Show("请输入手机号和星桥批打序列号。", "授权服务");
                return;
            }
            // The buttons stay disabled across the await, and the finally block re-enables them
            // even if the call throws.
            SetLicenseButtons(false);
            try
            {
                var status = await LicenseService.ActivateAsync(_txtLicensePhone.Text, _txtLicenseSerial.Text);
                RefreshLicenseUi(status);
                // The serial is cleared only after success, so a failed attempt leaves it for
                // correction.
                if (status.IsValid) _txtLicenseSerial.Clear();
                MessageBox.Show(status.IsValid ? "本机激活成功。" : status.Detail, "授权服务",
                    MessageBoxButtons.OK, status.IsValid ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
            }
            finally
            {
                SetLicenseButtons(true);
            }
        }

        private async void BtnRefreshLicense_Click(object sender, EventArgs e)
        {
            SetLicenseButtons(false);
            try
            {
                var status = await LicenseService.RefreshAsync();
                RefreshLicenseUi(status);
                MessageBox.Show(status.Detail, "刷新授权");
            }
            finally
            {
                SetLicenseButtons(true);
            }
        }
    }
}
