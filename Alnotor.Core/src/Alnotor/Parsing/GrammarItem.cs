namespace Alnotor.Parsing
{
    /// <summary>
    /// Правило грамматики, по которому разобран узел кода.
    /// </summary>
    public class GrammarItem
    {
        private readonly string referenceName;

        public GrammarItem(string referenceName)
        {
            this.referenceName = referenceName;
        }

        /// <summary>
        /// Имя правила: "template", "fv", "expr", "format" и т.д.
        /// </summary>
        public string ReferenceName
        {
            get { return referenceName; }
        }

        public override string ToString()
        {
            return referenceName;
        }
    }
}
