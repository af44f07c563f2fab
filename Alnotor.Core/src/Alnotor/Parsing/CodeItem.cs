using System.Collections.Generic;

namespace Alnotor.Parsing
{
    /// <summary>
    /// Узел дерева разбора: правило грамматики, участок исходного текста и дочерние узлы.
    /// </summary>
    public class CodeItem
    {
        private readonly Code code;
        private readonly GrammarItem grammarItem;
        private readonly int start;
        private readonly int length;
        private readonly List<CodeItem> childItems = new List<CodeItem>();

        public CodeItem(Code code, GrammarItem grammarItem, int start, int length)
        {
            this.code = code;
            this.grammarItem = grammarItem;
            this.start = start;
            this.length = length;
        }

        public GrammarItem GrammarItem
        {
            get { return grammarItem; }
        }

        public List<CodeItem> ChildItems
        {
            get { return childItems; }
        }

        /// <summary>
        /// Начало участка в исходном тексте.
        /// </summary>
        public int Start
        {
            get { return start; }
        }

        /// <summary>
        /// Позиция сразу за участком в исходном тексте.
        /// </summary>
        public int End
        {
            get { return start + length; }
        }

        /// <summary>
        /// Исходный текст узла.
        /// </summary>
        public string GetCode()
        {
            return code.Text.Substring(start, length);
        }

        /// <summary>
        /// Найти ближайший к этому узлу (по глубине) потомок с правилом указанного имени;
        /// среди потомков одной глубины - первый по тексту. null, если такого нет.
        /// </summary>
        public CodeItem FindFirstShallow(string referenceName)
        {
            Queue<CodeItem> queue = new Queue<CodeItem>(childItems);
            while (queue.Count > 0)
            {
                CodeItem item = queue.Dequeue();
                if (item.GrammarItem.ReferenceName == referenceName)
                    return item;
                foreach (CodeItem child in item.ChildItems)
                    queue.Enqueue(child);
            }
            return null;
        }

        public override string ToString()
        {
            return grammarItem.ReferenceName + ": " + GetCode();
        }
    }
}
