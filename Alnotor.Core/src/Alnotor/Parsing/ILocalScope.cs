using System;

namespace Alnotor.Parsing
{
    /// <summary>
    /// Область видимости, в которой вычисляется выражение: хранилище переменных
    /// "имя-значение", доступ к свойствам объектов и вызов функций.
    /// </summary>
    public interface ILocalScope
    {
        /// <summary>
        /// Получить или установить значение во внутреннем хранилище.
        /// </summary>
        object this[string name] { get; set; }

        /// <summary>
        /// Содержит ли область элемент с указанным именем.
        /// </summary>
        bool Contains(string name);

        /// <summary>
        /// Вызывается при изменении одного из элементов данных.
        /// </summary>
        event EventHandler ValueChanged;

        /// <summary>
        /// Очистить данные области.
        /// </summary>
        void ClearSession();

        /// <summary>
        /// Удалить объект по указанному имени.
        /// </summary>
        void Remove(string name);

        object GetVariableValue(string name);

        void SetVariableValue(string name, object value);

        object GetPropertyValue(object obj, string propertyName);

        void SetPropertyValue(object obj, string propertyName, object value);

        /// <summary>
        /// Вызвать функцию, используя указанные аргументы.
        /// </summary>
        object InvokeFunction(string name, object[] args);
    }
}
