/*
 * Code-behind for a pop-up window that applies the default language through LocalizationUtil once
 * its XAML has been loaded.
 */
using System.Windows;

namespace PrintPreferenceApplication.View;

/// <summary>
/// PopUpWindow.xaml の相互作用ロジック
/// </summary>
public partial class PopUpWindow : PopUpWindowViewBase
{
    /// <summary>
    /// コンストラクタ
    /// </summary>
    public PopUpWindow()
    {
        this.InitializeComponent();

        PrintPreferenceApplication.Resources.LocalizationUtil.SetDefaultLanguage(this);
    }
}
