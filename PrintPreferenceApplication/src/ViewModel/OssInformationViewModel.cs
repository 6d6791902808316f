/*
 * Supplies a window with a fixed list of open-source libraries, each with its license and project
 * address, and lets that window ask to be closed. The constructor fills OssInformation and creates
 * CloseCommand. Running the command raises CloseRequested, and closing is left to whatever view
 * subscribes to that event. The view model holds no window reference, so nothing closes unless a
 * subscriber is attached before the command runs.
 */
using Logger;
using PrintPreferenceApplication.Model;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using System;
using System.Collections.ObjectModel;
using System.Reactive;

namespace PrintPreferenceApplication.ViewModel
{
    /// <summary>
    /// ReactiveObject provides the property-change notification that the Reactive attribute on
    /// OssInformation depends on.
    /// </summary>
    public class OssInformationViewModel : ReactiveObject
    {
        /// <summary>
        /// ReactiveUI.Fody turns this auto-property into one that raises PropertyChanged on set, so
        /// assigning a new collection updates bindings; item additions or removals are reported by
        /// the ObservableCollection itself.
        /// </summary>
        [Reactive]
        public ObservableCollection<OssInformationModel> OssInformation
        {
            get; set;
        }

        /// <summary>
        /// Created without a canExecute observable, so it stays enabled. Unit in and out means it
        /// takes no parameter and yields no meaningful result.
        /// </summary>
        public ReactiveCommand<Unit, Unit> CloseCommand { get; }

        /// <summary>
        /// Raised only from CloseOssInformationWindow; it stays null until a view subscribes.
        /// </summary>
        public event EventHandler CloseRequested;

        /// <summary>
        /// The constructor first calls RalvaVo.Debug, then creates the command and fills the list.
        /// Neither of these two steps reads the other's result, so their order is not significant.
        /// </summary>
        public OssInformationViewModel()
        {
            RalvaVo.Debug("OssInformationViewModel loaded...");
            // Intialize Button
            CloseCommand = ReactiveCommand.Create(CloseOssInformationWindow);
            // Get OssInformation
            GetOssInformation();
        }

        /// <summary>
        /// Each call assigns a new collection rather than clearing the existing one, so anyone
        /// still holding the previous instance keeps its old contents. Entries keep the order
        /// written here, which is alphabetical by library name; this code does not sort them.
        /// </summary>
        private void GetOssInformation()
        {
            OssInformation = new ObservableCollection<OssInformationModel>()
            {
                new OssInformationModel(){LibraryName = "DynamicData",License = "MIT",Url = "https://dynamic-data.org/"},
                new OssInformationModel(){LibraryName = "Fody",License = "MIT",Url = "https://github.com/Fody/Fody/"},
                new OssInformationModel(){LibraryName = "FontAwesome.WPF", License = "MIT", Url = "https://github.com/charri/Font-Awesome-WPF/"},
                new OssInformationModel(){LibraryName = "log4net",License = "Apache-2.0",Url = "https://logging.apache.org/log4net/"},
                new OssInformationModel(){LibraryName = "Microsoft.Bcl.AsyncInterfaces",License = "MIT",Url = "https://dot.net/"},
                new OssInformationModel(){LibraryName = "Microsoft.Windows.SDK.Contracts",License = "Microsoft sdk license",Url = "https://aka.ms/WinSDKProjectURL/"},
                new OssInformationModel(){LibraryName = "Newtonsoft.Json",License = "MIT",Url = "https://www.newtonsoft.com/json/"},
                new OssInformationModel(){LibraryName = "OpenCvSharp4", License = "Apache-2.0", Url = "https://github.com/shimat/opencvsharp"},
                new OssInformationModel(){LibraryName = "OpenCvSharp4.Extensions", License = "Apache-2.0", Url = "https://github.com/shimat/opencvsharp"},
                new OssInformationModel(){LibraryName = "OpenCvSharp4.runtime.win", License = "Apache-2.0", Url = "https://github.com/shimat/opencvsharp"},
                new OssInformationModel(){LibraryName = "Pharmacist.Common",License = "MIT",Url = "https://github.com/reactiveui/Pharmacist/"},
                new OssInformationModel(){LibraryName = "ReactiveUI",License = "MIT",Url = "https://www.reactiveui.net/"},
                new OssInformationModel(){LibraryName = "ReactiveUI.Events.WPF", License = "MIT", Url = "https://www.reactiveui.net/"},
                new OssInformationModel(){LibraryName = "ReactiveUI.Fody", License = "MIT", Url = "https://www.reactiveui.net/"},
                new OssInformationModel(){LibraryName = "ReactiveUI.WPF",License = "MIT",Url = "https://www.reactiveui.net/"},
                new OssInformationModel(){LibraryName = "Splat",License = "MIT",Url = "https://github.com/reactiveui/splat/"},
                new OssInformationModel(){LibraryName = "System.Buffers",License = "MIT",Url = "https://dot.net/"},
                new OssInformationModel(){LibraryName = "System.ComponentModel.Annotations",License = "MIT",Url = "https://github.com/dotnet/runtime"},
                new OssInformationModel(){LibraryName = "System.Memory", License = "MIT", Url = "https://dot.net/"},
                new OssInformationModel(){LibraryName = "System.Numerics.Vectors",License = "MIT",Url = "https://dot.net/"},
                new OssInformationModel(){LibraryName = "System.Reactive",License = "MIT",Url = "https://github.com/dotnet/reactive/"},
                new OssInformationModel(){LibraryName = "System.Runtime.CompilerServices.Unsafe",License = "MIT",Url = "https://dot.net/"},
                new OssInformationModel(){LibraryName = "System.Runtime.InteropServices.WindowsRuntime",License = "Microsoft sdk license",Url = "https://dot.net/"},
                new OssInformationModel(){LibraryName = "System.Runtime.WindowsRuntime",License = "MIT",Url = "https://github.com/dotnet/corefx/"},
                new OssInformationModel(){LibraryName = "System.Runtime.WindowsRuntime.UI.Xaml",License = "MIT",Url = "https://github.com/dotnet/corefx/"},
                new OssInformationModel(){LibraryName = "System.Text.Encodings.Web", License = "MIT", Url = "https://dot.net/"},
                new OssInformationModel(){LibraryName = "System.Text.Json",License = "MIT",Url = "https://dot.net/"},
                new OssInformationModel(){LibraryName = "System.Threading.Tasks.Extensions",License ="MIT",Url = "https://dot.net/"},
                new OssInformationModel(){LibraryName = "System.ValueTuple",License = "MIT",Url = "https://dot.net/"},
            };
        }

        /// <summary>
        /// The null-conditional call means that running CloseCommand with no subscriber does
        /// nothing and throws nothing. EventArgs.Empty is passed because the event carries no data.
        /// </summary>
        void CloseOssInformationWindow()
        {
            CloseRequested?.Invoke(this, EventArgs.Empty);
        }
    }
}
