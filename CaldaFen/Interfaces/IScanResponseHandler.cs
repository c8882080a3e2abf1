using System.Threading.Tasks;

namespace CaldaFen.Interfaces
{
    /// <summary>
    /// Interface to pass to CreateScannerPage to handle scanning respsonses
    /// </summary>
    public interface IScanResponseHandler
    {
        /// <summary>
        /// Asynchronous so the handler can await page navigation.
        /// </summary>
        public Task CloseScannerPage();

        /// <summary>
        /// Receives the barcode format and the decoded text as strings.
        /// </summary>
        public void ProcessScannerResult(string codeType, string codeValue);
    }
}
