namespace PrintPreferenceApplication.Interfaces
{
    /// <summary>
    /// Passes messages, buttons with their callbacks, the preview image and a link to the pop-up
    /// that registered last.
    /// </summary>
    public interface IUserNotifier : IUINotifier
    {
        void RegisterNotifier(IUINotifier notifier);
    }
}
