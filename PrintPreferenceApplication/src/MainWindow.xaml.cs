/*
 * Code-behind for the main settings window, which holds a MainViewModel and binds it to the
 * window's controls. Each time the window is activated, it binds the reset, ok, cancel and apply
 * buttons to commands. It also binds the driver version, spinner visibility and printer status,
 * and two-way binds the selected tab index. It decides whether tab-strip scroll buttons are needed
 * by comparing the tabs' summed widths with the tab control's width. Two tab handlers scroll the
 * first ScrollViewer found in the visual tree by a fixed step. On Loaded it gives the view model
 * its hosting Window and starts image processing through the shared print service.
 */
using System;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Input;
using ReactiveUI;

using PrintPreferenceApplication.ViewModel;
using PrintPreferenceApplication.Resources;
using Unity;

namespace PrintPreferenceApplication
{
	/// <summary>
	/// Interaction logic for MainWindow.xaml
	/// </summary>
	public partial class MainWindow : MainWindowViewBase
	{
		public MainWindow()
		{
            Logger.RalvaVo.Debug("MainWindow loaded...", ".ctor");

			ViewModel = new MainViewModel();
			InitializeComponent();

			LocalizationUtil.SetDefaultLanguage(this);

			// Also set as DataContext so plain XAML bindings see the same view model that the
			// ReactiveUI bindings use.
			DataContext = ViewModel;

			Loaded += ParentUserControl_Loaded;

			// The visual tree may not be built yet at construction, so this can be null;
			// ScrollHorizontalScrollViewer searches again on every call.
			_navigationScrollbar = FindVisualChild<ScrollViewer>(this);

			// The block runs on each activation; everything added to disposableRegistration is
			// disposed on deactivation, so bindings are not stacked across activations.
			this.WhenActivated(
				disposableRegistration =>
				{
					InitializeMainWindowComponents(disposableRegistration);
					// Relies on ActualWidth values, which are zero before layout has run, so it is
					// only called once the window is activated.
					UpdateTabControlScrollButtonsVisibility();
				});
		}

		/// <summary>
		/// PrinterStatus is pushed through RxApp.MainThreadScheduler so the label is set on the UI
		/// thread whichever thread raises the change.
		/// </summary>
		private void InitializeMainWindowComponents(CompositeDisposable disposableRegistration)
		{

			// Reset button control
			this.BindCommand(
				ViewModel,
				vm => vm.ResetCommand,
				view => view.ResetButton)
				.DisposeWith(disposableRegistration);

			// Ok button control
			this.BindCommand(
				ViewModel,
				vm => vm.OkButtonCommand,
				view => view.OkButton)
				.DisposeWith(disposableRegistration);

			// Cancel button control
			this.BindCommand(
				ViewModel,
				vm => vm.CancelCommand,
				view => view.CancelButton)
				.DisposeWith(disposableRegistration);

			// Apply button control
			this.BindCommand(
				ViewModel,
				vm => vm.ApplyCommand,
				view => view.ApplyButton)
				.DisposeWith(disposableRegistration);

			// Driver Version text display
			this.WhenAnyValue(view => view.ViewModel.DriverVersion)
				.Subscribe(text => DriverVersion.Text = text)
				.DisposeWith(disposableRegistration);

			// Spinner animation visibility
			this.OneWayBind(
				ViewModel,
				vm => vm.IsSpinnerVisible,
				view => view.PrintSpinner.Visibility)
				.DisposeWith(disposableRegistration);

			// Printer status text display
			this.WhenAnyValue(view => view.ViewModel.PrinterStatus)
				.ObserveOn(RxApp.MainThreadScheduler)
				.Subscribe(status => PrinterStatusDisplay.Content = status)
				.DisposeWith(disposableRegistration);

            // TabControl SelectedIndex
			this
			.Bind(ViewModel,
				vm => vm.TabIndex,
				view => view.MainNavigationTabControl.SelectedIndex)
				.DisposeWith(disposableRegistration);
		}

		private void ScrollHorizontalScrollViewer(double offset)
		{
			_navigationScrollbar = FindVisualChild<ScrollViewer>(this);

			if (_navigationScrollbar != null)
			{
				// The offset is relative: at 300 a step of -220 moves to 80.
				_navigationScrollbar.ScrollToHorizontalOffset(_navigationScrollbar.HorizontalOffset + offset);
			}
		}

		// Helper method to find the ScrollViewer in the visual tree
		private T FindVisualChild<T>(DependencyObject parent) where T : DependencyObject
		{
			if (parent == null) return null;

			// Depth-first search returning the first match in child order, so the result is the
			// first ScrollViewer anywhere in the window, not necessarily the tab strip's.
			for (int i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
			{
				var child = VisualTreeHelper.GetChild(parent, i);
				if (child is T t) return t;
				var childOfChild = FindVisualChild<T>(child);
				if (childOfChild != null) return childOfChild;
			}

			return null;
		}

		// Event handlers for TabItem
		private void PrintingPreferences_MouseLeftDown(object sender, MouseButtonEventArgs e)
		{
			// A fixed step of 220 device-independent pixels to the left; the handler below uses
			// the same step to the right.
			ScrollHorizontalScrollViewer(-220.0);
		}

		private void TermsAndConditions_MouseLeftDown(object sender, MouseButtonEventArgs e)
		{
			ScrollHorizontalScrollViewer(220.0);
		}

		private void UpdateTabControlScrollButtonsVisibility()
		{
			double totalTabWidth = 0;

			// Each item is cast to TabItem, so any non-TabItem content in Items throws
			// InvalidCastException here.
			foreach(TabItem tabItem in MainNavigationTabControl.Items)
			{
				totalTabWidth += tabItem.ActualWidth;
			}

			// Three tabs 150 wide (450) in a 400-wide control gives Visible; equal widths count as
			// fitting and give Collapsed.
			if (totalTabWidth > MainNavigationTabControl.ActualWidth)
			{
				ViewModel.TabControlScrollButtonsVisibility = Visibility.Visible;
			}
			else
			{
				ViewModel.TabControlScrollButtonsVisibility = Visibility.Collapsed;
			}
		}

        private void ParentUserControl_Loaded(object sender, RoutedEventArgs e)
        {
            Window window = Window.GetWindow(this);

            if (window != null)
            {
                // Skipped when the control is not hosted in a Window, leaving the view model
                // without a parent window.
                ViewModel.SetParentWindow(window);
            }

            // Every tab's view exists now: load the image the driver handed over.
            _ = Utils.ContainerAccessor.GetContainer().Resolve<Interfaces.IPrintService>().ProcessImage();
        }

        /// <summary>
        /// Cached result of FindVisualChild, refreshed before every scroll.
        /// </summary>
        private ScrollViewer _navigationScrollbar;
	}

	/// <summary>
	/// Non-generic base so MainWindow.xaml can use it as its root element.
	/// </summary>
	public class MainWindowViewBase : ReactiveWindow<MainViewModel>
	{
	}
}
