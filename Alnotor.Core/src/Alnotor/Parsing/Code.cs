namespace Alnotor.Parsing
{
    /// <summary>
    /// Разобранный текст: исходная строка и корень дерева разбора.
    /// </summary>
    public class Code
    {
        private readonly string text;

        public Code(string text)
        {
            this.text = text;
        }

        /// <summary>
        /// Исходный текст.
        /// </summary>
        public string Text
        {
            get { return text; }
        }

        /// <summary>
        /// Корневой узел дерева разбора.
        /// </summary>
        public CodeItem Body { get; set; }
    }
}
