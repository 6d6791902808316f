using System;
using System.Windows.Media.Imaging;

namespace PrintPreferenceApplication.Interfaces
{
    /// <summary>
    /// A pop-up that shows what the user notifier passes to it.
    /// </summary>
    public interface IUINotifier
    {
        void SetPopUpMessage(string message);

        void SetPopUpMessage(string message, string errorDescription);

        void SetOkButtonVisibility(bool isOkButtonVisible, Action<bool> callBack);

        void SetCancelButtonVisibility(bool isCancelButtonVisible, Action<bool> callBack);

        void SetPreviewImage(BitmapImage imagePreview);

        void SetUrl(string url);
    }
}
