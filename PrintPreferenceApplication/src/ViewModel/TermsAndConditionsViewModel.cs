using System.Collections.Generic;
using System.Reactive;
using System.Windows;
using PrintPreferenceApplication.Resources;
using PrintPreferenceApplication.View;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using Utils;

namespace PrintPreferenceApplication.ViewModel
{
    /// <summary>
    /// View model of the Terms and Conditions tab: the terms of use and privacy policy, the choice
    /// to send usage data and the region, both kept in the region settings.
    /// </summary>
    public class TermsAndConditionsViewModel : ReactiveObject
    {
        private Window _parentWindow;

        /// <summary>
        /// In the order of Utils.PrivacyPolicyAgreement, so the selected index is the agreement.
        /// </summary>
        public List<string> PrivacyPolicyPair { get; }

        /// <summary>
        /// In the order of Utils.Regions, so the selected index is the stored region.
        /// </summary>
        public List<string> RegionPair { get; }

        /// <summary>
        /// Usage data is not collected from the Chinese mainland, so the choice is not offered there.
        /// </summary>
        [Reactive] public bool IsPrivacyPolicyCmboBoxVisible { get; set; }

        public int LogCollectionPreference
        {
            get => (int)(ConfigManager.RegionData.IsLogCollection ? PrivacyPolicyAgreement.Agreed : PrivacyPolicyAgreement.Disagreed);
            set
            {
                ConfigManager.RegionData.IsLogCollection = value == (int)PrivacyPolicyAgreement.Agreed;
                this.RaisePropertyChanged();
            }
        }

        public int SelectedRegionIndex
        {
            get => int.TryParse(ConfigManager.RegionData.Region, out int index) ? index : (int)Regions.Europe;
            set
            {
                ConfigManager.RegionData.Region = value.ToString();
                this.RaisePropertyChanged();
                ShowLogCollectionChoice();
            }
        }

        public ReactiveCommand<Unit, Unit> ViewTermsConditionsCommand { get; }

        public ReactiveCommand<Unit, Unit> ViewPrivacyPolicyCommand { get; }

        public TermsAndConditionsViewModel()
        {
            Logger.RalvaVo.Debug("TermsAndConditionsViewModel loaded...");
            PrivacyPolicyPair = new List<string> { ResourceLoader.GetStringResource("LogCollectionAgree"), ResourceLoader.GetStringResource("LogCollectionDisagree") };
            RegionPair = new List<string>
            {
                ResourceLoader.GetStringResource("RegionEurope"),
                ResourceLoader.GetStringResource("RegionUS"),
                ResourceLoader.GetStringResource("RegionChineseMainland"),
                ResourceLoader.GetStringResource("RegionNoneOfTheAbove"),
            };
            ViewTermsConditionsCommand = ReactiveCommand.Create(() =>
            {
                var termsOfUse = new TermsOfUsePopUp();
                termsOfUse.TermsOfUseText.Text = ResourceLoader.GetStringResource("TermsOfUseText");
                ShowPopUp(termsOfUse);
            });
            ViewPrivacyPolicyCommand = ReactiveCommand.Create(() => ShowPopUp(new PrivacyPolicyPopUp()));
            ShowLogCollectionChoice();
        }

        public void SetParentWindow(Window parentWindow)
        {
            _parentWindow = parentWindow;
        }

        private void ShowLogCollectionChoice()
        {
            IsPrivacyPolicyCmboBoxVisible = SelectedRegionIndex != (int)Regions.ChineseMainland;
            if (!IsPrivacyPolicyCmboBoxVisible)
            {
                LogCollectionPreference = (int)PrivacyPolicyAgreement.Disagreed;
            }
        }

        private void ShowPopUp(object content)
        {
            var popUpWindow = new PopUpWindow
            {
                Content = content,
                Owner = _parentWindow,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
            };
            popUpWindow.ShowDialog();
        }
    }
}
