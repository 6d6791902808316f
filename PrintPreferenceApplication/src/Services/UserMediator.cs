using System;
using System.Windows.Media.Imaging;
using PrintPreferenceApplication.Interfaces;
using PrintPreferenceApplication.Resources;

namespace PrintPreferenceApplication.Services
{
    /// <summary>
    /// Passes what the view models have to say to the pop-up that registered last.
    /// </summary>
    public class UserMediator : IUserNotifier
    {
        private IUINotifier _notifier;

        /// <summary>
        /// A pop-up registers when it is made; its Details link goes to the connection help page
        /// until SetUrl names another.
        /// </summary>
        public void RegisterNotifier(IUINotifier notifier)
        {
            _notifier = notifier;
            _notifier.SetUrl(ResourceLoader.GetStringResource("ConnectionIssueUrl"));
        }

        public void SetPopUpMessage(string message)
        {
            _notifier?.SetPopUpMessage(message);
        }

        public void SetPopUpMessage(string message, string errorDescription)
        {
            _notifier?.SetPopUpMessage(message, errorDescription);
        }

        public void SetOkButtonVisibility(bool isOkButtonVisible, Action<bool> callBack)
        {
            _notifier?.SetOkButtonVisibility(isOkButtonVisible, callBack);
        }

        public void SetCancelButtonVisibility(bool isCancelButtonVisible, Action<bool> callBack)
        {
            _notifier?.SetCancelButtonVisibility(isCancelButtonVisible, callBack);
        }

        public void SetPreviewImage(BitmapImage imagePreview)
        {
            _notifier?.SetPreviewImage(imagePreview);
        }

        public void SetUrl(string url)
        {
            _notifier?.SetUrl(url);
        }
    }
}
