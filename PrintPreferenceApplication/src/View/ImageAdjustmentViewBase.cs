/*
 * Closes ReactiveUserControl over ImageAdjustmentViewModel as a non-generic class that adds no
 * members of its own.
 */
using PrintPreferenceApplication.ViewModel;
using ReactiveUI;

namespace PrintPreferenceApplication.View
{
    public class ImageAdjustmentViewBase : ReactiveUserControl<ImageAdjustmentViewModel>
    {
    }
}
