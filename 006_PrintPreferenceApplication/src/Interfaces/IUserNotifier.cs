using System;
using System.Windows.Media.Imaging;

namespace PrintPreferenceApplication.Interfaces
{
    /// <summary>
    /// Passes messages, buttons with their callbacks, the preview image and a link to the pop-up
    /// that registered last.
    /// </summary>
    public interface IUserNotifier
    {
        void RegisterNotifier(IUINotifier notifier);

        void SetPopUpMessage(string message);

        void SetPopUpMessage(string message, string errorDescription);

        void SetOkButtonVisibility(bool isOkButtonVisible, Action<bool> callBack);

        void SetCancelButtonVisibility(bool isCancelButtonVisible, Action<bool> callBack);

        void SetPreviewImage(BitmapImage imagePreview);

        void SetUrl(string url);
    }
}
