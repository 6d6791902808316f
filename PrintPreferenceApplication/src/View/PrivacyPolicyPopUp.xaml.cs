/*
 * Pop-up that shows the privacy policy text set by LocalizationUtil. Its view model is given this
 * control, and its OK button closes the hosting window.
 */
using PrintPreferenceApplication.Resources;
using PrintPreferenceApplication.ViewModel;
using System.Windows;

namespace PrintPreferenceApplication.View;
/// <summary>
/// PrivacyPolicyPopUp.xaml の相互作用ロジック
/// </summary>


public partial class PrivacyPolicyPopUp : PrivacyPolicyPopUpViewBase
{
    public PrivacyPolicyPopUp()
    {
        InitializeComponent();
        ViewModel = new PopUpViewModel(this);
        DataContext = ViewModel;

        // プライバシーポリシー設定
        LocalizationUtil.SetPrivacyPolicy(this);
    }

    /// <summary>
    /// OKボタンクリック時
    /// </summary>
    /// <param name="sender">送信者</param>
    /// <param name="e">ルーティングイベント引数</param>

    private void OkButton_Click(object sender, RoutedEventArgs e)
    {
        // GetWindow returns null when the control is not inside a window, and in that case the
        // close is skipped.
        Window? window = Window.GetWindow(this);
        if (window != null)
        {
            window.Close();
        }
    }
}
