// Stand-in for ZXing.Net.Mobile.Forms' ZXingScannerPage (not served here): the camera is a device,
// so the console screen's "scan CODE" line stands in for the code it reads and raises OnScanResult.
using Xamarin.Forms;
using ZXing;

namespace ZXing.Net.Mobile.Forms
{
    public delegate void ScanResultDelegate(Result result);

    public class ZXingScannerPage : ContentPage
    {
        public event ScanResultDelegate OnScanResult;

        /// <summary>Called by the console screen with the scanned code, off the main thread as the camera's reader is.</summary>
        internal void RaiseScanResult(Result result) => OnScanResult?.Invoke(result);
    }
}
