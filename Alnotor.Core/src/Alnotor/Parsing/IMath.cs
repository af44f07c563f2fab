namespace Alnotor.Parsing
{
    /// <summary>
    /// Арифметика и сравнение значений, которыми пользуются операторы выражений
    /// (+, -, *, /, ==, !=, &lt;, &gt;, &lt;=, &gt;=).
    /// </summary>
    public interface IMath
    {
        object Add(object a, object b);

        object Subtract(object a, object b);

        object Multiply(object a, object b);

        object Divide(object a, object b);

        /// <summary>
        /// Сравнить два значения: меньше нуля, ноль или больше нуля.
        /// </summary>
        int Compare(object a, object b);
    }
}
