/*
 * Print job steps from image download start to printing, plus reject film cover, print error and
 * download cancel states.
 */
namespace BluetoothLibrary.Utils
{
    public enum PrintTasksState
    {
        PrintImageDownloadStart,
        PrintImageDownloadData,
        PrintImageDownloadEnd,
        PrintImage,
        RejectFilmCover,
        PrintError,
        PrintImageDownloadCancel
    }
}
