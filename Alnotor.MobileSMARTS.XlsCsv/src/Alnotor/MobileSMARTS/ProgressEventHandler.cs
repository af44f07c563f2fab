namespace Alnotor.MobileSMARTS
{
    /// <summary>
    /// Событие изменение статуса
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    public delegate void ProgressEventHandler(object sender, ProgressInfo e);
}
