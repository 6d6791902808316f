/*
 * Product information view whose links open URLs read from string resources and whose button runs
 * the view model's OSS display command. The view model is created in the constructor. Once the
 * control has loaded, its host window is handed to the view model and ImageProcess runs. The
 * command bindings are made on each activation and released with it.
 */
using PrintPreferenceApplication.Resources;
using PrintPreferenceApplication.ViewModel;
using ReactiveUI;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Windows;

namespace PrintPreferenceApplication.View;
/// <summary>
/// ProductInformation.xaml の相互作用ロジック
/// </summary>
public partial class ProductInformation : ProductInformationViewBase
{
    /// <summary>
    /// コンストラクタ
    /// </summary>
    public ProductInformation()
    {
        InitializeComponent();
        ViewModel = new ProductInformationViewModel();
        DataContext = ViewModel;

        // `Window`オブジェクトはLoadedイベント発生時にセットできる
        Loaded += SetParentWindow;

        // WhenActivateで描画が完了したら
        this.WhenActivated(disposableRegistration =>
        {
            // プロダクト情報の初期化
            InitializeProductionInformationComponents(disposableRegistration);
        });
    }

    /// <summary>
    /// プロダクト情報の初期化
    /// </summary>
    /// <param name="disposableRegistration">Disposableレジストレーション</param>
    private void InitializeProductionInformationComponents(CompositeDisposable disposableRegistration)
    {
        // All three links share OpenLinkCommand. Each binding passes its own resource URL as the
        // command parameter through a single-value observable, so clicking this link gives the
        // command the ProductPageUrl string.
        this.BindCommand(
                ViewModel,
                vm => vm.OpenLinkCommand,
                view => view.LinkWideProductPageLink,
                Observable.Return(ResourceLoader.GetStringResource("ProductPageUrl"))
            ).DisposeWith(disposableRegistration);

        this.BindCommand(
                ViewModel,
                vm => vm.OpenLinkCommand,
                view => view.DownloadSoftwareLink,
                Observable.Return(ResourceLoader.GetStringResource("DownloadSoftwareUrl"))
            ).DisposeWith(disposableRegistration);

        this.BindCommand(
                ViewModel,
                vm => vm.OpenLinkCommand,
                view => view.FrequentlyAskedQuestionsLink,
                Observable.Return(ResourceLoader.GetStringResource("FaqUrl"))
            ).DisposeWith(disposableRegistration);

        // Unlike the links, this command is bound without a parameter.
        this.BindCommand(
                ViewModel,
                vm => vm.OssInformationDisplayCommand,
                view => view.OssInformationBtn
            ).DisposeWith(disposableRegistration);
    }

    /// <summary>
    /// 親ウィンドウ設定
    /// </summary>
    /// <param name="sender">送信者</param>
    /// <param name="routedEventArgs">ルーティングイベント引数</param>
    /// <remarks>
    /// アプリケーションから表示するウィンドウを渡したい。
    /// </remarks>
    private void SetParentWindow(object sender, RoutedEventArgs routedEventArgs)
    {
        // 連結された DependencyObject のビジュアル ツリー (プレゼンテーションレベルの木構造コンポーネント) に基づいて最初の親 Window オブジェクトを見つけます。
        Window? parent = System.Windows.Window.GetWindow(this);

        // 親ウィンドウがnull出ないなら
        if (parent != null)
        {
            ViewModel.SetParentWindow(parent);
        }

        // 画像処理
        ViewModel.ImageProcess();
    }
}
