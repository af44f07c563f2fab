namespace Alnotor.MobileSMARTS
{
    /// <summary>
    /// Поле (колонка) секции шаблона документа.
    /// </summary>
    public class DocumentTemplateItemInfo
    {
        public DocumentTemplateItemInfo(DocumentTemplateSectionInfo section, string name)
        {
            Section = section;
            Name = name;
            OriginalNameValue = name;
        }

        /// <summary>
        /// Секция, которой принадлежит поле.
        /// </summary>
        public DocumentTemplateSectionInfo Section { get; private set; }

        /// <summary>
        /// Имя поля объекта (документа, строки документа или строки таблицы).
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Поле, как оно записано в шаблоне: имя или выражение в фигурных скобках.
        /// </summary>
        public string OriginalNameValue { get; set; }
    }
}
