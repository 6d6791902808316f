/*
 * View model for a pop-up window that shows a message, optional OK and Cancel buttons, a preview
 * image behind a loading spinner, a link, and a language picker for a privacy policy view. Callers
 * set it up through the Set methods after construction. SetParentWindow must be called before
 * either button is clicked, because each button closes that window and then runs the callback
 * stored by the matching visibility setter. The constructor registers the instance with the
 * IUserNotifier resolved from the shared Unity container. Changing SelectedLanguage reloads the
 * privacy policy text for the chosen language.
 */
using PrintPreferenceApplication.Interfaces;
using PrintPreferenceApplication.Resources;
using PrintPreferenceApplication.Utils;
using PrintPreferenceApplication.View;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using System;
using System.Collections.Generic;
using System.Reactive;
using System.Windows;
using System.Windows.Media.Imaging;
using Utils;
using Unity;

namespace PrintPreferenceApplication.ViewModel
{
    public class PopUpViewModel : ReactiveObject, IUINotifier
    {
        private Window _parentWindow;
        /// <summary>
        /// Backing field for SelectedLanguage; the constructor writes it directly so that no
        /// privacy policy is loaded during construction.
        /// </summary>
        private SupportingLanguages _selectedLanguage;
        private IUnityContainer _container;
        private readonly IUserNotifier _userNotifier;

        public List<SupportingLanguages> SupportedLanguages { get; set; }

        [Reactive]
        public BitmapImage ImagePreview { get; set; }

        /// <summary>
        /// The setter reloads the privacy policy before raising PropertyChanged, so bindings see
        /// the new value only after the policy text has been updated.
        /// </summary>
        public SupportingLanguages SelectedLanguage
        {
            get => _selectedLanguage;
            set
            {
                _selectedLanguage = value;
                OnSelectionChanged();
                this.RaisePropertyChanged();
            }
        }

        public PrivacyPolicyPopUp PrivacyPolicyPopupView { get; set; }

        [Reactive]
        public string PopUpMessage { get; set; }

        [Reactive]
        public bool IsCancelButtonVisible { get; set; }

        [Reactive]
        public bool IsOkButtonVisible { get; set; }

        [Reactive]
        public string Url { get; set; }

        [Reactive]
        public bool IsSpinnerVisible { get; set; }

        /// <summary>
        /// Both callbacks receive true, so a caller can only tell which button was pressed by which
        /// callback runs.
        /// </summary>
        public Action<bool> OkCallBackAction { get; set; }
        public Action<bool> CancelCallBackAction { get; set; }

        public ReactiveCommand<Unit, Unit> OkButtonCommand { get; }
        public ReactiveCommand<Unit, Unit> CancelButtonCommand { get;}
        public ReactiveCommand<string, Unit> OpenLinkCommand { get; }

        /// <summary>
        /// The popup may be null; it is only passed on to LocalizationUtil.SetPrivacyPolicy when
        /// the language changes.
        /// </summary>
        public PopUpViewModel(PrivacyPolicyPopUp popup=null)
        {
            // The spinner stays visible until the first call to SetPreviewImage.
            IsSpinnerVisible = true;
            Logger.RalvaVo.Debug("PopUpViewModel loaded....");
            _container = ContainerAccessor.GetContainer();
            _userNotifier = _container.Resolve<IUserNotifier>();
            _userNotifier.RegisterNotifier(this);

            SupportedLanguages = new List<SupportingLanguages>
            {
                new SupportingLanguages(Languages.ja, Constants.s_Japanese),
                new SupportingLanguages(Languages.en, Constants.s_English),
                new SupportingLanguages(Languages.de, Constants.s_German),
                new SupportingLanguages(Languages.fr, Constants.s_French),
                new SupportingLanguages(Languages.es, Constants.s_Spanish),
                new SupportingLanguages(Languages.zht, Constants.s_ChineseTraditional),
                new SupportingLanguages(Languages.ko, Constants.s_Korean),
                new SupportingLanguages(Languages.ezh, Constants.s_EnglishChinese),
                new SupportingLanguages(Languages.pt, Constants.s_Portuguese),
                new SupportingLanguages(Languages.it, Constants.s_Italian),
            };

            // Index 1 is the Languages.en entry. Assigning the field instead of the property skips
            // OnSelectionChanged and the change notification.
            _selectedLanguage = SupportedLanguages[1];
            PrivacyPolicyPopupView = popup;
            OkButtonCommand = ReactiveCommand.Create(OnUserClickedOk);
            CancelButtonCommand = ReactiveCommand.Create(OnUserClickedCancel);
            OpenLinkCommand = ReactiveCommand.Create<string>(url =>
            {
                OpenLink(url);
            });
        }

        public void SetParentWindow(Window parentWindow)
        {
            _parentWindow = parentWindow;
        }

        public void SetPopUpMessage(string message)
        {
            PopUpMessage = message;
        }

        public void SetPopUpMessage(string message, string errorDescription)
        {
            // For example, ("Print failed", "Paper jam") shows the two strings on separate lines.
            PopUpMessage = message + Environment.NewLine+ errorDescription;
        }

        /// <summary>
        /// The callback replaces any earlier one and is read only when the Cancel command runs.
        /// </summary>
        public void SetCancelButtonVisibility(bool isCancelButtonVisible, Action<bool> callBack)
        {
            IsCancelButtonVisible = isCancelButtonVisible;
            CancelCallBackAction = callBack;
        }

        public void SetOkButtonVisibility(bool isOkButtonVisible, Action<bool> callBack)
        {
            IsOkButtonVisible = isOkButtonVisible;
            OkCallBackAction = callBack;
        }

        public void SetPreviewImage(BitmapImage imagePreview)
        {
            // The first image hides the spinner, and later calls only replace the image.
            if (IsSpinnerVisible)
            {
                IsSpinnerVisible = false;
            }
            ImagePreview = imagePreview;
        }

        public void SetUrl(string url)
        {
            Url = url;
        }

        private void OnUserClickedOk()
        {
            // The owning window is closed first and the caller is notified afterwards. This needs
            // SetParentWindow and SetOkButtonVisibility to have been called beforehand.
            _parentWindow.Close();
            OkCallBackAction.Invoke(true);
        }

        private void OnUserClickedCancel()
        {
            // The same order and preconditions as OK apply, using SetCancelButtonVisibility's
            // callback.
            _parentWindow.Close();
            CancelCallBackAction.Invoke(true);
        }

        private void OnSelectionChanged()
        {
            // The enum key's name, for example "en", is what LocalizationUtil receives as the
            // language.
            LocalizationUtil.SetPrivacyPolicy(PrivacyPolicyPopupView, SelectedLanguage.Key.ToString());
        }


        /// <summary>
        /// Because this method is async void, its exceptions are caught here instead of reaching
        /// the command. Failures are only logged, and the user sees nothing.
        /// </summary>
        private async void OpenLink(string url)
        {
            try
            {
                await HyperLinkControl.OpenLink(url);
            }
            catch (Exception exp)
            {
                Logger.RalvaVo.Error("An error occured while opening the link " + url + exp.Message);
            }
        }
    }
}
