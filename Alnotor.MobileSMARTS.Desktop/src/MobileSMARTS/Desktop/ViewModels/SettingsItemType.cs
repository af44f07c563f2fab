/*
 * Lists the kinds of value a settings item can hold, each with a Russian display caption in its
 * Description attribute.
 */
using System.ComponentModel;

namespace Alnotor.MobileSMARTS.Desktop.ViewModels
{
    public enum SettingsItemType
    {
        [Description("Строка")]
        StringType,
        [Description("Целое число")]
        IntType,
        [Description("Дробное число")]
        DoubleType,
        [Description("Да/Нет")]
        BoolType
    }
}
