/*
 * Shows error messages in a modal box and, for form exceptions, first writes the failure to the
 * log and then shows the description joined directly to the exception text.
 */
using System.Windows;
using System;

namespace Alnotor.Infrastructure
{
	public class ConfigFormUtils
	{
        /// <summary>
        /// Отображение сообщения об ошибке
        /// </summary>
        /// <param name="message">Текст сообщения об ошибке</param>
        public static void ShowErrorMessage(string message)
        {
			MessageBox.Show(message, "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
		}

        /// <summary>
        /// Отображение информации об ошибке и записывание информации об ошибке в log
        /// </summary>
        /// <param name="sourceErrorDescription">Описание мест возникновения ошибки</param>
        /// <param name="ex">Информация об ошибке</param>
        public static void ProcessFormException(string sourceErrorDescription, Exception ex)
        {
            // Any failure while logging or showing is swallowed, so an error handler never throws
            // a second exception to its caller.
            try
            {
                Alnotor.Log.Write(sourceErrorDescription, ex);
                //Внутренние сообщения пропадают, поэтому добавим их в отображаемую ошибку
                ShowErrorMessage(string.Format("{0}{1}", sourceErrorDescription, ex.Message));
            }
            catch { }
        }
	}
}
