/*
 * Gives the communication settings view a typed CommunicationSettingsViewModel through
 * ReactiveUserControl.
 */
using PrintPreferenceApplication.ViewModel;
using ReactiveUI;

namespace PrintPreferenceApplication.View
{
    public class CommunicationSettingsViewBase : ReactiveUserControl<CommunicationSettingsViewModel>
    {
    }
}
