/*
 * Pop-up that shows a print preview with a spinner whose visibility follows the view model's
 * IsSpinnerVisible. The view model is created with a null argument and set as DataContext. The
 * spinner binding lasts only while the view is activated. The OK button closes whichever window
 * hosts this control.
 */
using PrintPreferenceApplication.ViewModel;
using ReactiveUI;
using System.Reactive.Disposables;
using System.Windows;

namespace PrintPreferenceApplication.View;

/// <summary>
/// PrintPreviewPopUp.xaml の相互作用ロジック
/// </summary>
public partial class PrintPreviewPopUp : PrintPreviewPopUpViewBase
{
    public PrintPreviewPopUp()
    {
        InitializeComponent();
        ViewModel = new PopUpViewModel(null);
        DataContext = ViewModel;

        // WhenActivateで描画が完了したら
        this.WhenActivated(disposableRegistration =>
        {
            // プレビュー表示の初期化
            InitializeOssInformationComponents(disposableRegistration);
        });
    }

    /// <summary>
    /// プレビュー表示の初期化
    /// </summary>
    /// <param name="disposableRegistration">Disposableレジストレーション</param>
    private void InitializeOssInformationComponents(CompositeDisposable disposableRegistration)
    {
        // Bind is two-way, so a Visibility change made on the spinner is also written back to
        // IsSpinnerVisible.
        this.Bind(
                ViewModel,
                vm => vm.IsSpinnerVisible,
                view => view.PreviewImageSpinner.Visibility
            ).DisposeWith(disposableRegistration);
    }

    /// <summary>
    /// OKボタンクリック時
    /// </summary>
    /// <param name="sender">送信者</param>
    /// <param name="e">ルーティングイベント引数</param>
    private void OkButton_Click(object sender, RoutedEventArgs e)
    {
        Window? window = Window.GetWindow(this);
        if (window != null)
        {
            window.Close();
        }
    }
}
