/*
 * Shows a window whose grid lists OSS entries from OssInformationViewModel and whose close button
 * runs that view model's CloseCommand. The constructor creates the view model and sets it as
 * DataContext. Both bindings are made each time the view activates and are released with that
 * activation's disposables.
 */
using PrintPreferenceApplication.ViewModel;
using ReactiveUI;
using System.Reactive.Disposables;

namespace PrintPreferenceApplication.View;

/// <summary>
/// OSS情報ウィンドウ
/// </summary>
public partial class OssInformation : OssInformationViewBase
{
    /// <summary>
    /// コンストラクタ
    /// </summary>
    public OssInformation()
    {
        InitializeComponent();
        ViewModel = new OssInformationViewModel();
        DataContext = ViewModel;

        // WhenActivateで描画が完了したら
        this.WhenActivated(disposableRegistration =>
        {
            // OSS情報の初期化
            InitializeOssInformationComponents(disposableRegistration);
        });
    }

    /// <summary>
    /// OSS情報の初期化
    /// </summary>
    /// <param name="disposableRegistration">Disposableレジストレーション</param>
    private void InitializeOssInformationComponents(CompositeDisposable disposableRegistration)
    {
        // One-way: a new OssInformation value replaces the grid's ItemsSource, and nothing is
        // written back from the view to the view model.
        this.OneWayBind(
                ViewModel,
                vm => vm.OssInformation,
                view => view._ossDisplayGrid.ItemsSource
            ).DisposeWith(disposableRegistration);

        this.BindCommand(
                ViewModel,
                vm => vm.CloseCommand,
                view => view._btnClose
            ).DisposeWith(disposableRegistration);

    }
}
