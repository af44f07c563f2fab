namespace Alnotor.MobileSMARTS
{
    /// <summary>
    /// Событие по завершении обработки
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    public delegate void WorkCompletedEventHandler(object sender, WorkCompleteInfo e);
}
