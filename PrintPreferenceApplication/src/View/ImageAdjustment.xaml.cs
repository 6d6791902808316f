/*
 * A WPF user control lets the user tune brightness, contrast, saturation and cyan, magenta and
 * yellow values. Each value has a slider and a text box, and the control shows an original and a
 * processed image preview. The constructor creates the view model. On activation it wires
 * ReactiveUI bindings for the sliders, the save checkbox, the reset command, both previews and the
 * spinners. The view model's AdjustImage is called when a slider is released with the mouse, when
 * a slider is moved with Left or Right, and when a text box loses focus. Text box input goes
 * through three stages: a key filter, a clamp on each keystroke, and a full check when focus
 * leaves the box.
 */
using FontAwesome.WPF;
using PrintPreferenceApplication.Resources;
using PrintPreferenceApplication.View;
using ReactiveUI;
using System;
using System.Reactive.Disposables;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace PrintPreferenceApplication.View
{
    /// <summary>
    /// ImageAdjustment.xaml の相互作用ロジック
    /// </summary>
    public partial class ImageAdjustment : ImageAdjustmentViewBase
    {
		public ImageAdjustment()
        {
            InitializeComponent();
            // The view model must exist before WhenActivated runs, because every binding and
            // subscription below dereferences it. DataContext points at the same instance, so any
            // XAML bindings see the same state as the code bindings.
            ViewModel = new PrintPreferenceApplication.ViewModel.ImageAdjustmentViewModel();
            DataContext = ViewModel;

            // Loaded fires once the control sits in the visual tree, and only then can
            // Window.GetWindow find the hosting window.
            this.Loaded += ParentUserControl_Loaded;

            // Everything registered here lives for one activation and is disposed through
            // disposableRegistration when the view deactivates. Re-activation therefore rebuilds
            // the bindings without doubling the subscriptions.
            this.WhenActivated(disposableRegistration =>
            {
                // These are two-way bindings, so moving a slider writes the view model property
                // and a view model change moves the slider.
                this.Bind(ViewModel, vm => vm.BrightnessValue, view => view.BrightnessSlider.Value)
                        .DisposeWith(disposableRegistration);
                this.Bind(ViewModel, vm => vm.ContrastValue, view => view.ContrastSlider.Value)
                        .DisposeWith(disposableRegistration);
                this.Bind(ViewModel, vm => vm.SaturationValue, view => view.SaturationSlider.Value)
                        .DisposeWith(disposableRegistration);

                this.Bind(ViewModel, vm => vm.CyanValue, view => view.CyanSlider.Value)
                        .DisposeWith(disposableRegistration);
                this.Bind(ViewModel, vm => vm.MagentaValue, view => view.MagentaSlider.Value)
                        .DisposeWith(disposableRegistration);
                this.Bind(ViewModel, vm => vm.YellowValue, view => view.YellowSlider.Value)
                        .DisposeWith(disposableRegistration);

                // IsChecked is a nullable bool, so the bound view-model property receives the
                // checkbox state as given.
                this.Bind(ViewModel, vm => vm.IsSaveSettingsChecked, view => view.SaveSettingsCheckBox.IsChecked)
                        .DisposeWith(disposableRegistration);

                //リセットボタン
                this.BindCommand(ViewModel, vm => vm.ResetCommand, view => view.ResetButton).DisposeWith(disposableRegistration);

                // The previews are one-way: the view only displays images that the view model
                // produces.
                this.OneWayBind(ViewModel, vm => vm.OriginalImage, view => view.OriginalImagePreview.Source).DisposeWith(disposableRegistration);
                this.OneWayBind(ViewModel, vm => vm.ImageAfterProcess, view => view.ProcessedImagePreview.Source).DisposeWith(disposableRegistration);

                // One view-model flag drives the spinners over both previews, so they always show
                // and hide together.
                this.OneWayBind(ViewModel, vm => vm.IsSpinnerVisible, view => view.OriginalImageSpinner.Visibility).DisposeWith(disposableRegistration);
                this.OneWayBind(ViewModel, vm => vm.IsSpinnerVisible, view => view.ProcessedImageSpinner.Visibility).DisposeWith(disposableRegistration);

                //トラックバーのマウスでのクリック時の操作イベントでスライダを操作した時イベント
                CyanSlider
                    .Events().PreviewMouseUp
                    .Subscribe(x => ViewModel.AdjustImage())
                    .DisposeWith(disposableRegistration);

                MagentaSlider
                    .Events().PreviewMouseUp
                    .Subscribe(x => ViewModel.AdjustImage())
                    .DisposeWith(disposableRegistration);

                YellowSlider
                    .Events().PreviewMouseUp
                    .Subscribe(x => ViewModel.AdjustImage())
                    .DisposeWith(disposableRegistration);

                BrightnessSlider
                    .Events().PreviewMouseUp
                    .Subscribe(x => ViewModel.AdjustImage())
                    .DisposeWith(disposableRegistration);

                ContrastSlider
                    .Events().PreviewMouseUp
                    .Subscribe(x => ViewModel.AdjustImage())
                    .DisposeWith(disposableRegistration);

                SaturationSlider
                    .Events().PreviewMouseUp
                    .Subscribe(x => ViewModel.AdjustImage())
                    .DisposeWith(disposableRegistration);

                //トラックバーのキーボードの左右で操作した時のイベント
                CyanSlider
                    .Events().KeyUp
                    .Subscribe(x =>
                    {
                        // Only Left and Right lead to a recompute, matching Slider_PreviewKeyDown,
                        // which blocks every other key on the sliders. Because this is KeyUp, the
                        // slider has already applied the step when AdjustImage runs.
                        if(x.Key == Key.Right || x.Key == Key.Left)
                        {
                            ViewModel.AdjustImage();
                        }
                    })
                    .DisposeWith(disposableRegistration);

                MagentaSlider
                    .Events().KeyUp
                    .Subscribe(x =>
                    {
                        if(x.Key == Key.Right || x.Key == Key.Left)
                        {
                            ViewModel.AdjustImage();
                        }
                    })
                    .DisposeWith(disposableRegistration);

                YellowSlider
                    .Events().KeyUp
                    .Subscribe(x =>
                    {
                        if(x.Key == Key.Right || x.Key == Key.Left)
                        {
                            ViewModel.AdjustImage();
                        }
                    })
                    .DisposeWith(disposableRegistration);

                BrightnessSlider
                    .Events().KeyUp
                    .Subscribe(x =>
                    {
                        if(x.Key == Key.Right || x.Key == Key.Left)
                        {
                            ViewModel.AdjustImage();
                        }
                    })
                    .DisposeWith(disposableRegistration);

                ContrastSlider
                    .Events().KeyUp
                    .Subscribe(x =>
                    {
                        if(x.Key == Key.Right || x.Key == Key.Left)
                        {
                            ViewModel.AdjustImage();
                        }
                    })
                    .DisposeWith(disposableRegistration);

                SaturationSlider
                    .Events().KeyUp
                    .Subscribe(x =>
                    {
                        if(x.Key == Key.Right || x.Key == Key.Left)
                        {
                            ViewModel.AdjustImage();
                        }
                    })
                    .DisposeWith(disposableRegistration);

                // Only Checked is observed, so ticking the box calls SaveSettings. Unticking it
                // only updates the bound property.
                SaveSettingsCheckBox
                    .Events().Checked
                    .Subscribe(x => ViewModel.SaveSettings())
                    .DisposeWith(disposableRegistration);

                // Every keystroke runs the light clamp. Return then moves focus along the cycle
                // Cyan, Magenta, Yellow, Brightness, Contrast, Saturation and back to Cyan. The
                // focus move raises LostFocus on this box, which triggers the full check and a
                // recompute.
                CyanTextBox.Events().KeyUp
                    .Subscribe(x =>
                    {
                        ColorInputValidate(CyanTextBox, CyanSlider);
                        if(x.Key != Key.Return) return;
                        MagentaTextBox.Focus();
                    })
                    .DisposeWith(disposableRegistration);

                // Leaving the box runs the full check, which always ends in AdjustImage.
                CyanTextBox.Events().LostFocus
                    .Subscribe(x => ValidateColorInputs(CyanTextBox, CyanSlider))
                    .DisposeWith(disposableRegistration);

                MagentaTextBox.Events().KeyUp
                    .Subscribe(x =>
                    {
                        ColorInputValidate(MagentaTextBox, MagentaSlider);
                        if(x.Key != Key.Return) return;
                        YellowTextBox.Focus();
                    })
                    .DisposeWith(disposableRegistration);

                MagentaTextBox.Events().LostFocus
                    .Subscribe(x => ValidateColorInputs(MagentaTextBox, MagentaSlider))
                    .DisposeWith(disposableRegistration);

                YellowTextBox.Events().KeyUp
                    .Subscribe(x =>
                    {
                        ColorInputValidate(YellowTextBox, YellowSlider);
                        if(x.Key != Key.Return) return;
                        BrightnessTextBox.Focus();
                    })
                    .DisposeWith(disposableRegistration);

                YellowTextBox.Events().LostFocus
                    .Subscribe(x => ValidateColorInputs(YellowTextBox, YellowSlider))
                    .DisposeWith(disposableRegistration);

                BrightnessTextBox.Events().KeyUp
                    .Subscribe(x =>
                    {
                        ColorInputValidate(BrightnessTextBox, BrightnessSlider);
                        if(x.Key != Key.Return) return;
                        ContrastTextBox.Focus();
                    })
                    .DisposeWith(disposableRegistration);

                BrightnessTextBox.Events().LostFocus
                    .Subscribe(x => ValidateColorInputs(BrightnessTextBox, BrightnessSlider))
                    .DisposeWith(disposableRegistration);

                ContrastTextBox.Events().KeyUp
                    .Subscribe(x =>
                    {
                        ColorInputValidate(ContrastTextBox, ContrastSlider);
                        if(x.Key != Key.Return) return;
                        SaturationTextBox.Focus();
                    })
                    .DisposeWith(disposableRegistration);

                ContrastTextBox.Events().LostFocus
                    .Subscribe(x => ValidateColorInputs(ContrastTextBox, ContrastSlider))
                    .DisposeWith(disposableRegistration);

                SaturationTextBox.Events().KeyUp
                    .Subscribe(x =>
                    {
                        ColorInputValidate(SaturationTextBox, SaturationSlider);
                        if(x.Key != Key.Return) return;
                        CyanTextBox.Focus();
                    })
                    .DisposeWith(disposableRegistration);

                SaturationTextBox.Events().LostFocus
                    .Subscribe(x => ValidateColorInputs(SaturationTextBox, SaturationSlider))
                    .DisposeWith(disposableRegistration);
            });
        }

        /// <summary>
        /// Full check run on focus loss. Empty text, text that is not an integer, or an integer
        /// outside -50..50 shows the error message and restores the text from the slider's current
        /// value, rounded to a whole number. Valid text is left as typed. For example, "abc" or
        /// "-60" with the slider at 12 becomes "12", while "-7" stays.
        /// </summary>
        void ValidateColorInputs(TextBox ColorTextBox, Slider colorSlider)
        {
            try
            {
                // The empty check comes first so that a blank box gets the same reset as bad
                // input.
                if (ColorTextBox.Text == "" || ColorTextBox.Text == null)
                {
                    MessageBox.Show(ResourceLoader.GetStringResource("InvalidColorParameterError"));
                    ColorTextBox.Text = colorSlider.Value.ToString("F0");
                }
                else if (int.TryParse(ColorTextBox.Text, out int value))
                {
                    if (value < -50 || value > 50)
                    {
                        MessageBox.Show(ResourceLoader.GetStringResource("InvalidColorParameterError"));
                        ColorTextBox.Text = colorSlider.Value.ToString("F0");
                    }
                }
                else
                {
                    MessageBox.Show(ResourceLoader.GetStringResource("InvalidColorParameterError"));
                    ColorTextBox.Text = colorSlider.Value.ToString("F0");
                }                
                // The recompute runs whether or not the text was reset, so the preview reflects
                // whatever value the controls now hold.
                ViewModel.AdjustImage();
            }
            catch(Exception)
            {
                MessageBox.Show(ResourceLoader.GetStringResource("InvalidColorParameterError"));
                // Any exception ends the same way as invalid input: the message is shown, the text
                // is restored from the slider, and the image is recomputed.
                ColorTextBox.Text = colorSlider.Value.ToString("F0");
                ViewModel.AdjustImage();
            }
        }

        /// <summary>
        /// Clicking the control moves focus to the reset button. This takes focus off any text box,
        /// which raises its LostFocus and so its full check. Marking the event handled stops it
        /// from travelling further up the tree.
        /// </summary>
        private void ImageAdjustment_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            ResetButton.Focus();
            e.Handled = true;
        }

        /// <summary>
        /// Whitelist for the numeric boxes. It allows top-row and keypad digits, Backspace, Delete,
        /// Left, Right, Return and both minus keys. Any other key is marked handled, so the text
        /// box never sees it.
        /// </summary>
        private void NumericTextBox_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key >= System.Windows.Input.Key.NumPad0 && e.Key <= System.Windows.Input.Key.NumPad9) return;
            if (e.Key >= System.Windows.Input.Key.D0 && e.Key <= System.Windows.Input.Key.D9) return;
            if (e.Key == System.Windows.Input.Key.Back ||
                e.Key == System.Windows.Input.Key.OemMinus ||
                e.Key == System.Windows.Input.Key.Return ||
                e.Key == System.Windows.Input.Key.Delete ||
                e.Key == System.Windows.Input.Key.Left||
                e.Key == System.Windows.Input.Key.Right ||
                e.Key == System.Windows.Input.Key.Subtract
                ) return;
            e.Handled = true;
        }

        /// <summary>
        /// Light clamp run on every KeyUp. A failed parse leaves value at 0, which is in range, so
        /// partial input such as "" or "-" is left alone while typing. An out-of-range number shows
        /// the error and has trailing digits removed until it fits.
        /// </summary>
        void ColorInputValidate(TextBox colorTextBox, Slider colorSlider)
        {
            try
            {
                int.TryParse(colorTextBox.Text, out int value);   
                if (value < -50 || value > 50)
                {
                    MessageBox.Show(ResourceLoader.GetStringResource("InvalidColorParameterError"));
                    // The length includes any minus sign, so the loop can run one pass more than
                    // there are digits. The in-range check skips further division once the value
                    // fits. For example, "123" goes 12 and stops, and "-999" goes -99, -9 and
                    // stops. A number too large for int fails to parse, so it stays 0 and is not
                    // trimmed here.
                    var length = value.ToString().Length;
                    for (int i = 0; i < length; i++)
                    {
                        if (value >= -50 && value <= 50) continue;
                        value = value / 10;
                    }
                    colorTextBox.Text = value.ToString();
                    // Putting the caret at the end lets typing continue after the trimmed number
                    // instead of at the start.
                    colorTextBox.CaretIndex = colorTextBox.Text.Length;
                }
            }
            catch (Exception)
            {
                colorTextBox.Text = colorSlider.Value.ToString("F0");
                // On an exception the text falls back to the slider's value, and the caret is
                // again placed at the end.
                colorTextBox.CaretIndex = colorTextBox.Text.Length;
            }

        }

        private void ParentUserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // UserControlが属している親Windowを取得
            var parentWindow = Window.GetWindow(this);
            // GetWindow can return null when the control is not hosted in a window. In that case
            // the view model receives no parent.
            if (parentWindow != null)
            {
                // ViewModelに親Windowを渡す
                ViewModel.SetParentWindow(parentWindow);
            }
        }

        /// <summary>
        /// Complements the slider KeyUp subscriptions. Since only Left and Right can move a slider
        /// from the keyboard, those are the only keys that trigger a recompute.
        /// </summary>
        private void Slider_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // 左右入力なら処理させる
            if (e.Key == System.Windows.Input.Key.Left || e.Key == System.Windows.Input.Key.Right)
                return;

            // 左右以外は処理させない
            e.Handled = true;
        }
    }
}
